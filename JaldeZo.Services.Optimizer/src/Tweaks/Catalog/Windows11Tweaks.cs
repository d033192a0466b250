/*
 * Defines Windows 11–only Explorer, taskbar and Start menu entries, each a single registry DWORD
 * write with a minimum Windows 11 build. Most entries go through the private Pref factory, which
 * sets the shared shape: Windows11 category, effect after sign-out, no admin requirement, the
 * shell source, and a reboot flag only when the caller asks for it. The Widgets entry is written
 * out in full because its requirements, effect, risk, source and machine policy key differ from
 * what Pref sets. Registry paths and build thresholds are kept as constants so that entries share
 * them.
 */
using Microsoft.Win32;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Ajustes de comodidad del Explorador exclusivos de Windows 11.
///
/// Todos salvo el de los Widgets se escriben con <see cref="CatalogBuilders.UserDword"/>: son
/// preferencias del propio usuario, no políticas de máquina, así que no exigen administrador.
/// Cerrar sesión o reiniciar el Explorador basta para aplicarlos.
///
/// El de los Widgets escribe la directiva de máquina «AllowNewsAndInterests = 0».
/// </summary>
public static class Windows11Tweaks
{
    /// <summary>
    /// Relative key that holds no hive; the builder it is passed to decides where it lands. Only
    /// the Quick Access cloud-files entry writes here directly.
    /// </summary>
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    /// <summary>
    /// Subkey that holds the taskbar, Start and Snap values. It is written out in full rather than
    /// built from Explorer, so editing one constant does not move the other.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>
    /// Source reference that Pref attaches to every entry it builds. The Widgets entry does not use
    /// it.
    /// </summary>
    private const string ShellSource =
        "https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate";

    /// <summary>
    /// Used only by the Widgets policy entry, which is built without Pref and so sets its own
    /// Sources.
    /// </summary>
    private const string WidgetsSource =
        "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-newsandinterests";

    /// <summary>
    /// Build thresholds passed as MinWindows11Build. Win11 is the lowest and is used by left
    /// alignment, badges and the Widgets policy.
    /// </summary>
    private const int Win11 = 22000;
    /// <summary>
    /// Six entries require at least this build: the desktop corner button, Start recommendations,
    /// account notices, Start layout, the Snap hover flyout and Office cloud files.
    /// </summary>
    private const int Win11_22H2 = 22621;
    /// <summary>
    /// Used only by the Spotlight desktop-icon entry, so a machine at build 22621 meets every other
    /// entry's minimum but not this one.
    /// </summary>
    private const int Win11_23H2 = 22631;

    // Builder auxiliar que fija el tipo del ajuste y encadena el registro operativo
    // sin tener que repetirlo en cada llamada del catálogo.
    private static TweakDefinition Pref(
        string id, string title, int build, string description,
        IReadOnlyList<TweakOperation> ops, IReadOnlyList<string> terms, bool signOut = false) => new()
    {
        Id = id,
        Category = TweakCategory.Windows11,
        Title = title,
        Description = description,
        Effect = TweakEffect.AfterSignOut,
        Requirements = new TweakRequirements { RequiresAdmin = false, RequiresReboot = signOut, MinWindows11Build = build },
        Operations = ops,
        Sources = CatalogBuilders.Src(ShellSource),
        SearchTerms = terms
    };

    /// <summary>
    /// Ten entries in fixed order: nine come from Pref and one is written in full. Only left
    /// alignment passes signOut: true, so it is the only Pref entry with RequiresReboot set; the
    /// others keep RequiresReboot false but still report AfterSignOut. Pref sets neither Risk nor
    /// WhatCanBreak, and it stores terms as given, so each call wraps its terms in
    /// CatalogBuilders.Terms itself. Most values are written as 0, while TaskbarSD, Start_Layout
    /// and the GUID-named Spotlight value are written as 1.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        Pref("explorer.taskbar-align-left", "Alinear la barra de tareas a la izquierda", Win11,
            "Mueve los iconos de la barra de tareas y el botón de Inicio a la izquierda, como en Windows 10. " +
            "Cierra sesión para ver el cambio.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "TaskbarAl", 0)),
            CatalogBuilders.Terms("barra de tareas", "alineación", "izquierda", "inicio", "windows 11"), signOut: true),

        // Los Widgets se desactivan con la directiva de Microsoft, que se aplica a todo el equipo.
        new TweakDefinition
        {
            Id = "explorer.hide-widgets-policy",
            Category = TweakCategory.Windows11,
            Title = "Desactivar los Widgets por directiva",
            Description = "Quita el botón de Widgets de la barra de tareas y evita que el panel de noticias y " +
                          "clima se abra o consuma recursos. Se aplica como directiva del equipo para todos los " +
                          "usuarios.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Immediate,
            WhatCanBreak = "Los Widgets y su panel de noticias dejan de estar disponibles, y en Configuración " +
                           "puede aparecer el aviso «Algunos ajustes los administra tu organización». Se revierte " +
                           "con el botón de deshacer.",
            Requirements = new TweakRequirements { RequiresAdmin = true, RequiresReboot = true,
                                                   MinWindows11Build = Win11 },
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(@"SOFTWARE\Policies\Microsoft\Dsh",
                "AllowNewsAndInterests", 0)),
            Sources = CatalogBuilders.Src(WidgetsSource),
            SearchTerms = CatalogBuilders.Terms("widgets", "noticias", "clima", "barra de tareas", "directiva", "windows 11")
        },

        Pref("explorer.taskbar-hide-badges", "Ocultar los contadores en los iconos de la barra de tareas", Win11,
            "Los iconos de la barra de tareas dejan de mostrar la insignia con el número de mensajes sin leer. " +
            "Las notificaciones siguen llegando con normalidad.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "TaskbarBadges", 0)),
            CatalogBuilders.Terms("insignias", "contador", "mensajes sin leer", "barra de tareas", "notificaciones")),

        Pref("explorer.taskbar-show-desktop-corner", "Mostrar el escritorio al pulsar el extremo de la barra de tareas", Win11_22H2,
            "Activa el pequeño botón del extremo derecho de la barra de tareas que minimiza todo y muestra el escritorio.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "TaskbarSD", 1)),
            CatalogBuilders.Terms("mostrar escritorio", "esquina", "barra de tareas", "minimizar todo")),

        // Limpia el menú Inicio de las superficies sugeridas sin tocar las aplicaciones
        // ancladas ni eliminar la búsqueda de Windows.
        Pref("explorer.start-hide-recommendations", "Quitar las recomendaciones del menú Inicio", Win11_22H2,
            "El menú Inicio deja de mostrar consejos, atajos y aplicaciones sugeridas en la sección «Recomendado». " +
            "Los archivos recientes se controlan aparte.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "Start_IrisRecommendations", 0)),
            CatalogBuilders.Terms("inicio", "recomendado", "sugerencias", "consejos", "menú inicio")),

        Pref("explorer.start-hide-account-notifications", "Quitar los avisos de cuenta del menú Inicio", Win11_22H2,
            "El menú Inicio deja de mostrar avisos relacionados con tu cuenta, como ofertas de Microsoft 365 o de copia de seguridad.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "Start_AccountNotifications", 0)),
            CatalogBuilders.Terms("inicio", "cuenta microsoft", "microsoft 365", "avisos", "anuncios")),

        // Start_Layout = 1 da más espacio a los anclados que a las recomendaciones.
        Pref("explorer.start-more-pins", "Mostrar más anclados en el menú Inicio", Win11_22H2,
            "Reparte el menú Inicio con más espacio para aplicaciones ancladas y menos para recomendaciones.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "Start_Layout", 1)),
            CatalogBuilders.Terms("inicio", "anclados", "disposición", "menú inicio")),

        Pref("explorer.disable-snap-layouts-hover", "Quitar los diseños de ajuste al pasar sobre Maximizar", Win11_22H2,
            "Al pasar el ratón sobre el botón de maximizar ya no aparece el cuadro de diseños de ajuste. Acoplar " +
            "ventanas con Windows + flechas sigue igual.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "EnableSnapAssistFlyout", 0)),
            CatalogBuilders.Terms("ajustar ventanas", "snap layouts", "maximizar", "diseños")),

        Pref("explorer.hide-office-cloud-files", "Quitar los archivos de la nube de Office en Acceso rápido", Win11_22H2,
            "El Explorador deja de mostrar en Acceso rápido los archivos recientes de Office.com y de tu cuenta de Microsoft.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Explorer, "ShowCloudFilesInQuickAccess", 0)),
            CatalogBuilders.Terms("acceso rápido", "office", "nube", "onedrive", "archivos recientes")),

        // Solo aplica a escritorios con fondo de Windows Spotlight; en otros fondos es inocuo.
        Pref("explorer.hide-spotlight-desktop-icon", "Ocultar «Más información sobre esta imagen» del escritorio", Win11_23H2,
            "Quita del escritorio el icono que aparece cuando el fondo es Windows Spotlight. El fondo en sí no cambia.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
                "{2cc5ca98-6485-489a-920e-b3e88a6ccce3}", 1)),
            CatalogBuilders.Terms("spotlight", "fondo de escritorio", "aprende sobre esta imagen", "iconos del escritorio"))
    ];
}
