/*
 * Lists ten per-user preferences for keyboard input, notifications and Explorer display. Each is
 * built by the local Pref helper, so all of them share one fixed Effect and one requirements value
 * and differ only in id, category, text, operations, search terms and reference. Every operation
 * is a DWORD written through UserDword under a relative user key. Three entries each write 0 to a
 * value under the desktop icon key, and the name of that value is a bracketed GUID. All holds the
 * entries in declaration order for whatever consumes the catalog.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

// Input/text suggestions, shell panes and small UI preferences. Every one of them is a
// preference the user can change back with a single toggle.
//
// SOURCES: https://learn.microsoft.com/windows/client-management/mdm/policy-csp-textinput
// SOURCES: https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate
// SOURCES: https://learn.microsoft.com/windows/apps/design/shell/tiles-and-notifications/toast-notifications-overview
public static class InputAndShellTweaks
{
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    /// <summary>
    /// Same relative path as the Advanced constant in ExplorerTweaks, declared again here as a
    /// separate private copy. The selection checkbox and navigation pane entries write under it.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Key whose value names are bracketed GUIDs. The three desktop icon entries each write 0 under
    /// their own GUID-named value, so the value name, not the data, is what tells them apart.
    /// </summary>
    private const string DesktopIcons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
    /// <summary>
    /// Versioned key segment shared by both touch keyboard entries. The hardware keyboard entry
    /// writes elsewhere, under Input\Settings.
    /// </summary>
    private const string TabletTip = @"Software\Microsoft\TabletTip\1.7";
    /// <summary>
    /// Default reference for Pref, picked up by the six entries that pass no source argument. It
    /// has to stay const, because C# only accepts a compile-time constant as a default parameter
    /// value.
    /// </summary>
    private const string ShellSource = "https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate";
    /// <summary>
    /// Passed explicitly by the three keyboard entries.
    /// </summary>
    private const string InputSource = "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-textinput";
    /// <summary>
    /// Passed only by the notification-sound entry.
    /// </summary>
    private const string ToastSource = "https://learn.microsoft.com/windows/apps/design/shell/tiles-and-notifications/toast-notifications-overview";

    /// <summary>
    /// Fixes Effect to RevertedInstantlyByApp and Requirements to a user-only value with
    /// requiresExplorerRestart false for every entry it builds. A new preference that needs an
    /// Explorer restart, admin rights or a reboot therefore cannot be expressed through Pref and
    /// must be written as a full initializer. Risk and WhatCanBreak are never set, so every entry
    /// built here keeps TweakDefinition's defaults for both. Callers supply ops and terms already
    /// built with CatalogBuilders.Ops and Terms.
    /// </summary>
    private static TweakDefinition Pref(
        string id,
        TweakCategory category,
        string title,
        string description,
        IReadOnlyList<TweakOperation> ops,
        IReadOnlyList<string> terms,
        string source = ShellSource) => new()
    {
        Id = id,
        Category = category,
        Title = title,
        Description = description,
        Effect = TweakEffect.RevertedInstantlyByApp,
        Requirements = CatalogBuilders.UserOnly(requiresExplorerRestart: false),
        Operations = ops,
        Sources = CatalogBuilders.Src(source),
        SearchTerms = terms,
    };

    /// <summary>
    /// Initialized once when the class is first used, keeping the declaration order shown. The
    /// optional source argument is positional, so it must come last, after the terms list.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        Pref("keyboard.touch-keyboard-no-autocorrect", TweakCategory.Keyboard,
            "Teclado táctil sin corrección ni revisión ortográfica",
            "El teclado táctil deja de corregir palabras solo y de subrayar errores mientras escribes.",
            CatalogBuilders.Ops(
                CatalogBuilders.UserDword(TabletTip, "EnableAutocorrection", 0),
                CatalogBuilders.UserDword(TabletTip, "EnableSpellchecking", 0)),
            CatalogBuilders.Terms("teclado táctil", "autocorrección", "ortografía", "escritura"),
            InputSource),

        Pref("keyboard.touch-keyboard-no-suggestions", TweakCategory.Keyboard,
            "Ocultar las sugerencias del teclado táctil",
            "El teclado táctil deja de proponer palabras sobre las teclas mientras escribes.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(TabletTip, "EnableTextPrediction", 0)),
            CatalogBuilders.Terms("teclado táctil", "sugerencias de texto", "predicción", "escritura"),
            InputSource),

        Pref("keyboard.hardware-text-suggestions-off", TweakCategory.Keyboard,
            "Sin sugerencias de texto con el teclado físico",
            "Windows deja de mostrar sugerencias de palabras mientras escribes con el teclado del equipo.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Input\Settings", "EnableHwkbTextPrediction", 0)),
            CatalogBuilders.Terms("sugerencias de texto", "teclado físico", "predicción", "escritura"),
            InputSource),

        Pref("explorer.notification-sounds-off", TweakCategory.Desktop,
            "Silenciar los sonidos de las notificaciones",
            "Las notificaciones de Windows aparecen sin sonido. Siguen llegando al centro de notificaciones.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(
                @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings",
                "NOC_GLOBAL_SETTING_ALLOW_NOTIFICATION_SOUND", 0)),
            CatalogBuilders.Terms("notificaciones", "sonido", "silenciar", "avisos"),
            ToastSource),

        Pref("explorer.show-control-panel-icon", TweakCategory.Desktop,
            "Mostrar «Panel de control» en el escritorio",
            "Añade al escritorio el acceso directo al Panel de control. No cambia nada más del sistema.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(DesktopIcons,
                "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", 0)),
            CatalogBuilders.Terms("panel de control", "iconos del escritorio", "escritorio")),

        Pref("explorer.show-user-files-icon", TweakCategory.Desktop,
            "Mostrar tu carpeta de usuario en el escritorio",
            "Añade al escritorio el acceso directo a tu carpeta personal (Documentos, Descargas, Imágenes). No mueve ni copia archivos.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(DesktopIcons,
                "{59031a47-3f72-44a7-89c5-5595fe6b30ee}", 0)),
            CatalogBuilders.Terms("archivos de usuario", "carpeta personal", "iconos del escritorio", "escritorio")),

        Pref("explorer.show-network-icon", TweakCategory.Desktop,
            "Mostrar «Red» en el escritorio",
            "Añade al escritorio el acceso directo a «Red». Es solo un acceso directo.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(DesktopIcons,
                "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", 0)),
            CatalogBuilders.Terms("red", "iconos del escritorio", "escritorio", "equipos de la red")),

        Pref("explorer.file-operation-details", TweakCategory.Desktop,
            "Mostrar más detalles al copiar y mover archivos",
            "El cuadro de copia abre de entrada la vista ampliada con el gráfico de velocidad, el tiempo restante y los archivos pendientes.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\OperationStatusManager",
                "EnthusiastMode", 1)),
            CatalogBuilders.Terms("copiar archivos", "velocidad de copia", "detalles", "cuadro de transferencia")),

        Pref("explorer.selection-checkboxes", TweakCategory.Desktop,
            "Casillas para seleccionar elementos en el Explorador",
            "Muestra una casilla junto a cada archivo para seleccionar varios sin usar la tecla Ctrl. Útil con pantalla táctil.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "AutoCheckSelect", 1)),
            CatalogBuilders.Terms("casillas", "seleccionar archivos", "explorador", "selección múltiple")),

        Pref("explorer.nav-pane-expand-to-current", TweakCategory.Desktop,
            "Expandir el panel izquierdo hasta la carpeta actual",
            "El panel de navegación del Explorador abre y resalta el árbol de la carpeta en la que estás.",
            CatalogBuilders.Ops(CatalogBuilders.UserDword(Advanced, "NavPaneExpandToCurrentFolder", 1)),
            CatalogBuilders.Terms("panel de navegación", "árbol de carpetas", "explorador", "carpeta actual")),
    };
}
