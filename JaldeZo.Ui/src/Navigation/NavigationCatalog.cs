/*
 * Holds the fixed side-rail catalog that navigation reads. It has five sections in display order.
 * Each section lists its entries with an id, a title, an icon resource key, the view-model type
 * that is resolved on navigation, a PRO flag and search keywords. The list is built once in the
 * static initializer through the Section and Item helpers, so each entry picks up the id of the
 * section that wraps it. StartItemId names the entry opened at startup, and it has to match an
 * item id here, because an unknown id makes NavigateByIdAsync do nothing.
 */
using JaldeZo.Ui.Optimize;
using JaldeZo.Ui.RecoveryUi;
using JaldeZo.Ui.ViewModels;
using JaldeZo.Ui.ZeroMode;

namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Catálogo del panel lateral: las secciones, en orden, con una entrada por pestaña. Cada entrada
/// apunta al tipo de su ViewModel, que el contenedor resuelve al navegar.
/// </summary>
public static class NavigationCatalog
{
    /// <summary>Id de la entrada que se abre al arrancar.</summary>
    public const string StartItemId = "dashboard";

    /// <summary>Secciones del panel, en orden.</summary>
    public static IReadOnlyList<NavSection> Sections { get; } =
    [
        Section("inicio", "INICIO",
            Item("dashboard", "Panel", "Icon.Home", typeof(DashboardViewModel), false, "inicio", "resumen", "salud", "estado"),
            Item("zeromode", "Modo Cero", "Icon.Monitor", typeof(ZeroModeViewModel), false, "cerrar programas", "rendimiento maximo", "procesos")),
        Section("rendimiento", "RENDIMIENTO",
            Item("optimize", "Optimizar", "Icon.Cpu", typeof(OptimizeViewModel), false, "ajustes", "tweaks", "privacidad", "registro"),
            Item("boost", "Impulso", "Icon.Cpu", typeof(BoostViewModel), false, "memoria", "ram", "juego", "estudio"),
            Item("power", "Energía y CPU", "Icon.Cpu", typeof(PowerViewModel), true, "plan de energia", "afinidad", "prioridad", "lasso", "eco"),
            Item("esports", "Perfiles eSports", "Icon.Gamepad2", typeof(ESportsViewModel), true, "juegos", "gpu", "super boost", "fps"),
            Item("peripherals", "Periféricos", "Icon.Monitor", typeof(PeripheralsViewModel), false, "raton", "mouse", "polling", "mando", "pantalla", "teclado")),
        Section("limpieza", "LIMPIEZA",
            Item("cleaner", "Limpieza", "Icon.Download", typeof(CleanerViewModel), false, "basura", "temporales", "cache", "espacio", "papelera"),
            Item("debloat", "Debloat", "Icon.ShieldCheck", typeof(DebloatViewModel), false, "apps preinstaladas", "copilot", "servicios"),
            Item("uninstaller", "Desinstalador", "Icon.Download", typeof(UninstallerViewModel), false, "programas", "residuos", "aplicaciones"),
            Item("startup", "Inicio de Windows", "Icon.Home", typeof(StartupViewModel), false, "arranque", "autoinicio", "programas al iniciar")),
        Section("sistema", "SISTEMA",
            Item("hardware", "Hardware", "Icon.Cpu", typeof(HardwareViewModel), false, "temperaturas", "sensores", "cpu", "gpu"),
            Item("storage", "Almacenamiento", "Icon.Download", typeof(StorageViewModel), false, "discos", "salud", "smart", "ssd"),
            Item("drivers", "Controladores", "Icon.Download", typeof(DriversViewModel), false, "drivers", "actualizar", "copia"),
            Item("network", "Red", "Icon.Globe", typeof(NetworkViewModel), false, "internet", "ping", "dns", "dhcp", "wifi")),
        Section("proteccion", "PROTECCIÓN",
            Item("security", "Seguridad", "Icon.Shield", typeof(SecurityViewModel), false, "procesos", "amenazas", "firmas"),
            Item("safety", "Red de seguridad", "Icon.ShieldCheck", typeof(SafetyViewModel), false, "puntos de restauracion", "deshacer", "cambios pendientes"),
            Item("recovery", "Recuperación", "Icon.Lock", typeof(RecoveryViewModel), false, "sfc", "dism", "chkdsk", "reparar", "licencia", "copia")),
    ];

    /// <summary>
    /// Calls each item factory with this section's id, so an entry's SectionId always equals the id
    /// of the section that encloses it. For example, Item("boost", …) inside Section("rendimiento",
    /// …) yields a NavItem whose SectionId is "rendimiento". Items keep the order in which they are
    /// written.
    /// </summary>
    private static NavSection Section(string id, string title, params Func<string, NavItem>[] items) =>
        new(id, title, items.Select(make => make(id)).ToList());

    /// <summary>
    /// Returns a deferred constructor instead of a NavItem, because the section id is not known
    /// until Section calls it. The params keywords are passed on unchanged as the NavItem's
    /// keywords, next to the id, title, icon, view-model type and PRO flag given here.
    /// </summary>
    private static Func<string, NavItem> Item(
        string id, string title, string icon, Type viewModelType, bool isPro, params string[] keywords) =>
        sectionId => new NavItem(id, title, sectionId, icon, viewModelType, isPro, keywords);
}
