/*
 * Declares six Explorer, taskbar and keyboard preferences as TweakDefinition records. Each record
 * pairs user-facing Spanish text and search terms with the per-user registry writes that apply it.
 * Every entry goes through CatalogBuilders: UserOnly for requirements, Ops to bundle operations,
 * UserDword or UserString for each write, Src for its reference and Terms for search. Five entries
 * write one DWORD under the Advanced key. The accessibility entry instead writes three string
 * values under separate Control Panel keys, and it is the only one marked Moderate with a
 * WhatCanBreak note. Nothing here applies a setting; the list is data that other code reads
 * through All.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

// SOURCES: https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate
public static class ExplorerTweaks
{
    /// <summary>
    /// Relative key path with no root, so which hive it lands under depends on the builder it is
    /// passed to, not on this string. Five of the six entries target it, so editing it moves all of
    /// those writes at once.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Reference handed to Src by the five Advanced-key entries. The accessibility entry passes its
    /// own reference string instead, so changing this constant leaves that entry untouched.
    /// </summary>
    private const string ShellStateSource = "https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate";

    /// <summary>
    /// Built once by the static initializer when the class is first used, and every read returns
    /// that same list in declaration order. Entries that leave out Risk or WhatCanBreak keep
    /// whatever defaults TweakDefinition supplies, so only the accessibility entry overrides them.
    /// The show-seconds entry is the only one here that passes requiresExplorerRestart: true, which
    /// matches its description's note about signing out or restarting Explorer. The flag is set per
    /// entry, so a new tweak has to choose it explicitly.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        new()
        {
            // Every Id in this class starts with "explorer.", yet Category is Desktop, so the Id
            // prefix and the category are set independently and neither can be derived from the
            // other. This entry writes HideFileExt as 0: a hide flag set to zero is what makes
            // extensions visible, so the written value is the inverse of what the Title promises.
            Id = "explorer.show-file-extensions",
            Category = TweakCategory.Desktop,
            Title = "Mostrar las extensiones de los archivos",
            Description = "El Explorador muestra siempre la extensión (.pdf, .exe, .docx). Ayuda a reconocer archivos disfrazados, por ejemplo «factura.pdf.exe».",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "HideFileExt", 0)),
            Sources = CatalogBuilders.Src(ShellStateSource),
            SearchTerms = CatalogBuilders.Terms("extensiones", "extensión de archivo", "ocultar extensiones", "explorador"),
        },
        new()
        {
            Id = "explorer.show-hidden-files",
            Category = TweakCategory.Desktop,
            Title = "Mostrar archivos y carpetas ocultos",
            Description = "El Explorador deja de esconder los archivos y carpetas marcados como ocultos. Los archivos protegidos del sistema siguen escondidos.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "Hidden", 1)),
            Sources = CatalogBuilders.Src(ShellStateSource),
            SearchTerms = CatalogBuilders.Terms("ocultos", "archivos ocultos", "carpetas ocultas", "explorador"),
        },
        new()
        {
            Id = "explorer.open-to-this-pc",
            Category = TweakCategory.Desktop,
            Title = "Abrir el Explorador en «Este equipo»",
            Description = "Al abrir una ventana nueva del Explorador se muestran tus unidades en lugar de Acceso rápido o Inicio.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "LaunchTo", 1)),
            Sources = CatalogBuilders.Src(ShellStateSource),
            SearchTerms = CatalogBuilders.Terms("este equipo", "acceso rápido", "abrir explorador", "launch to"),
        },
        new()
        {
            Id = "explorer.show-seconds-in-clock",
            Category = TweakCategory.Desktop,
            Title = "Mostrar segundos en el reloj de la barra de tareas",
            Description = "El reloj de la bandeja del sistema muestra también los segundos. Cierra sesión o reinicia el Explorador para ver el cambio.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: true),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "ShowSecondsInSystemClock", 1)),
            Sources = CatalogBuilders.Src(ShellStateSource),
            SearchTerms = CatalogBuilders.Terms("reloj", "segundos", "barra de tareas", "hora"),
        },
        new()
        {
            Id = "explorer.hide-task-view-button",
            Category = TweakCategory.Desktop,
            Title = "Ocultar el botón de Vista de tareas",
            Description = "Quita el botón de Vista de tareas de la barra de tareas. El atajo Windows + Tab sigue funcionando.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "ShowTaskViewButton", 0)),
            Sources = CatalogBuilders.Src(ShellStateSource),
            SearchTerms = CatalogBuilders.Terms("vista de tareas", "task view", "barra de tareas", "escritorios virtuales"),
        },
        new()
        {
            Id = "explorer.disable-accessibility-shortcuts",
            Category = TweakCategory.Desktop,
            Title = "Desactivar los atajos de teclas especiales",
            Description = "Evita las ventanas que aparecen al pulsar Mayús cinco veces (Teclas especiales), mantener Bloq Num (Teclas de alternancia) o mantener Mayús derecha ocho segundos (Teclas de filtro). Muy útil al jugar.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RevertedInstantlyByApp,
            WhatCanBreak = "Quien necesite esas funciones de accesibilidad ya no podrá activarlas con el atajo del teclado; tendría que activarlas desde Configuración.",
            Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserString(@"Control Panel\Accessibility\StickyKeys", "Flags", "506"),
                CatalogBuilders.UserString(@"Control Panel\Accessibility\ToggleKeys", "Flags", "58"),
                CatalogBuilders.UserString(@"Control Panel\Accessibility\Keyboard Response", "Flags", "122")),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/win32/api/winuser/ns-winuser-stickykeys"),
            SearchTerms = CatalogBuilders.Terms("teclas especiales", "sticky keys", "filtro", "accesibilidad", "mayús cinco veces"),
        },
    };
}
