/*
 * Defines thirteen per-user desktop, Explorer and taskbar preferences, all built by the Preference
 * factory. Each entry supplies its own operations, terms and a single source, while the factory
 * fixes the category to DesktopExperience, the effect to Immediate and the requirements to
 * UserOnly. Every operation writes to the CurrentUser hive, so no entry needs admin rights. Three
 * entries pass signOut: true, which UserOnly turns into RequiresReboot = true.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Preferencias del escritorio, el Explorador y la barra de tareas del usuario.</summary>
public static class DesktopTweaks
{
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    /// <summary>
    /// This is the Explorer\Advanced key. It is shared by aero shake, snap assist, taskbar
    /// animations, the two list-view effects and sync-provider notifications. Each entry writes its
    /// own named value here.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// This is the ContentDeliveryManager key. The settings-suggestions entry writes three
    /// SubscribedContent values here and the welcome-after-updates entry writes two more. Every one
    /// of these is a DWORD set to 0.
    /// </summary>
    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string DesktopIcons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
    /// <summary>
    /// This source is passed to Src as a single-element array. It is used by the search box, aero
    /// shake, snap assist, full path, sync-provider and This PC entries.
    /// </summary>
    private const string ShellSource = "https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate";
    /// <summary>
    /// This source is shared by taskbar animations, list-view effects, drag outline and
    /// transparency. Three of those four also pass signOut: true.
    /// </summary>
    private const string SpiSource = "https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfow";

    /// <summary>
    /// Most operations are DWORDs written with UserDword. The exception is
    /// drag-window-outline-only, which uses UserString, so DragFullWindows is stored as the string
    /// "0" rather than a number. The settings-suggestions and selection-effects entries each hold
    /// several operations, so applying them writes every listed value. The This PC entry spells its
    /// key path inline, and the value name there is a braced identifier string rather than a
    /// readable word.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        Preference("explorer.disable-settings-suggestions",
            "Quitar las sugerencias en Configuración",
            "Configuración deja de mostrar sugerencias de funciones y de contenido de Microsoft en sus páginas.",
            CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-338393Enabled", 0),
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-353694Enabled", 0),
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-353696Enabled", 0)),
            CatalogBuilders.Terms("sugerencias", "configuración", "anuncios", "contenido sugerido"),
            "https://learn.microsoft.com/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services"),

        Preference("explorer.hide-taskbar-search-box",
            "Ocultar el cuadro de búsqueda de la barra de tareas",
            "Quita el cuadro de búsqueda de la barra de tareas. La búsqueda sigue disponible con Windows + S o desde el menú Inicio.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Search", "SearchboxTaskbarMode", 0)),
            CatalogBuilders.Terms("búsqueda", "cuadro de búsqueda", "barra de tareas", "lupa"),
            ShellSource),

        Preference("explorer.disable-aero-shake",
            "Desactivar «sacudir para minimizar»",
            "Evita que al sacudir una ventana con el ratón se minimicen todas las demás ventanas.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "DisallowShaking", 1)),
            CatalogBuilders.Terms("aero shake", "sacudir ventana", "minimizar", "ventanas"),
            ShellSource),

        Preference("explorer.disable-autoplay",
            "Desactivar la reproducción automática",
            "Windows deja de ofrecer acciones automáticas al conectar USB, tarjetas de memoria o discos. Los dispositivos se siguen abriendo desde el Explorador.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", 1)),
            CatalogBuilders.Terms("autoplay", "reproducción automática", "usb", "memoria"),
            "https://learn.microsoft.com/windows/win32/shell/autoplay"),

        Preference("explorer.disable-snap-assist-suggestions",
            "Quitar las sugerencias al acoplar ventanas",
            "Al acoplar una ventana a un lado, Windows ya no muestra las miniaturas de otras ventanas para llenar el espacio libre.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "SnapAssist", 0)),
            CatalogBuilders.Terms("ajustar ventanas", "snap assist", "acoplar", "ventanas"),
            ShellSource),

        Preference("explorer.disable-taskbar-animations",
            "Desactivar las animaciones de la barra de tareas",
            "Los botones de la barra de tareas cambian al instante, sin animación al abrir, cerrar o minimizar. Cierra sesión para ver el cambio.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "TaskbarAnimations", 0)),
            CatalogBuilders.Terms("animaciones", "barra de tareas", "efectos visuales"),
            SpiSource, signOut: true),

        Preference("explorer.disable-selection-and-label-effects",
            "Quitar selección translúcida y sombras de etiquetas",
            "Los iconos se seleccionan con un rectángulo simple y sus nombres pierden la sombra. Efecto visual menor.",
            CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Advanced, "ListviewAlphaSelect", 0),
                CatalogBuilders.UserDword(Advanced, "ListviewShadow", 0)),
            CatalogBuilders.Terms("efectos visuales", "selección translúcida", "sombras", "iconos"),
            SpiSource, signOut: true),

        Preference("explorer.drag-window-outline-only",
            "No mostrar el contenido de la ventana al arrastrarla",
            "Al mover una ventana solo se ve su contorno, no el contenido. Ahorra trabajo gráfico en equipos muy modestos.",
            CatalogBuilders.Ops(CatalogBuilders.UserString(@"Control Panel\Desktop", "DragFullWindows", "0")),
            CatalogBuilders.Terms("arrastrar ventanas", "contorno", "efectos visuales", "rendimiento"),
            SpiSource, signOut: true),

        Preference("explorer.disable-transparency",
            "Desactivar los efectos de transparencia",
            "El menú Inicio, la barra de tareas y las ventanas dejan de ser translúcidos. Reduce un poco el uso de la tarjeta gráfica.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)),
            CatalogBuilders.Terms("transparencia", "acrílico", "efectos visuales", "personalización"),
            SpiSource),

        Preference("explorer.show-full-path-in-title",
            "Mostrar la ruta completa en la barra de título",
            "La ventana del Explorador muestra la ruta completa de la carpeta (por ejemplo C:\\Usuarios\\...) en lugar de solo su nombre.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState", "FullPath", 1)),
            CatalogBuilders.Terms("ruta completa", "barra de título", "carpeta", "explorador"),
            ShellSource),

        Preference("explorer.disable-sync-provider-notifications",
            "Quitar los anuncios de servicios en el Explorador",
            "El Explorador deja de mostrar avisos promocionales de OneDrive y otros servicios de sincronización.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "ShowSyncProviderNotifications", 0)),
            CatalogBuilders.Terms("onedrive", "anuncios", "notificaciones", "explorador"),
            ShellSource),

        Preference("explorer.disable-welcome-after-updates",
            "Quitar la pantalla de bienvenida tras actualizar",
            "Windows no vuelve a mostrar la pantalla «Aprovecha al máximo Windows» ni los avisos de bienvenida después de actualizar.",
            CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-310093Enabled", 0),
                CatalogBuilders.UserDword(Cdm, "SoftLandingEnabled", 0)),
            CatalogBuilders.Terms("bienvenida", "después de actualizar", "consejos", "novedades"),
            "https://learn.microsoft.com/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services"),

        Preference("explorer.show-this-pc-icon",
            "Mostrar «Este equipo» en el escritorio",
            "Añade al escritorio el icono de «Este equipo». Es solo un acceso directo; no cambia nada más del sistema.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
                "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", 0)),
            CatalogBuilders.Terms("este equipo", "mi pc", "iconos del escritorio", "escritorio"),
            ShellSource)
    };

    /// <summary>
    /// The signOut argument defaults to false and only reaches UserOnly, where it becomes
    /// RequiresReboot. Effect stays Immediate even when signOut is true, so for the animations,
    /// list-view and drag-outline entries only the requirements show the need to sign out. Risk is
    /// never set, so it keeps the TweakDefinition default. The ops and terms lists are stored as
    /// passed, without copying.
    /// </summary>
    private static TweakDefinition Preference(string id, string title, string description,
        IReadOnlyList<TweakOperation> ops, IReadOnlyList<string> terms, string source,
        bool signOut = false) => new()
    {
        Id = id,
        Category = TweakCategory.DesktopExperience,
        Title = title,
        Description = description,
        Effect = TweakEffect.Immediate,
        Requirements = CatalogBuilders.UserOnly(signOut),
        Operations = ops,
        Sources = CatalogBuilders.Src(source),
        SearchTerms = terms
    };
}
