/*
 * Declares three per-user comfort tweaks: two for Explorer windows and one for the keyboard repeat
 * delay. Each entry uses UserOnly requirements with a UserDword or UserString operation, instead
 * of the machine-wide builders used by the security and risky lists.
 */
using JaldeZo.Core.Tweaks;
using static JaldeZo.Services.Optimizer.Tweaks.Catalog.CatalogBuilders;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Comodidades de manejo de archivos y teclado: sin publicidad, sencillos de deshacer.
/// </summary>
public static class ShellComfortTweaks
{
    /// <summary>
    /// Reference address shared by the two Explorer entries; the keyboard entry passes its own
    /// inline.
    /// </summary>
    private const string ShellSource =
        "https://learn.microsoft.com/windows/win32/api/shlobj_core/ns-shlobj_core-shellstate";

    /// <summary>
    /// Built once and returned unchanged. Requirements differ by entry. The network-search entry
    /// calls UserOnly() with no argument. The separate-process and keyboard entries pass
    /// requiresSignOut: true, which matches descriptions that say the change needs a new sign-in to
    /// apply fully.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // Paths here begin with Software or Control Panel and have no hive prefix, unlike the
            // SYSTEM and SOFTWARE paths in the machine-wide classes. The keyboard entry writes
            // KeyboardDelay through UserString as the text "0", not as a DWORD. Its description
            // treats 0 as the shortest wait before a held key repeats.
            Id = "explorer.no-network-folder-autosearch",
            Category = TweakCategory.Shell,
            Title = "No buscar carpetas e impresoras de red automáticamente",
            Description = "El Explorador deja de rastrear la red por su cuenta para añadir carpetas compartidas e " +
                          "impresoras a «Red». Evita esperas y tráfico innecesario; lo que ya conoces sigue " +
                          "funcionando.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Convenience,
            WhatCanBreak = "Las carpetas e impresoras compartidas nuevas no aparecen solas en «Red»; hay que abrirlas " +
                           "escribiendo su ruta.",
            Requirements = UserOnly(),
            Operations = Ops(UserDword(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                "NoNetCrawling", 1)),
            Sources = Src(ShellSource),
            SearchTerms = Terms("red", "carpetas de red", "impresoras", "explorador", "búsqueda automática")
        },
        new TweakDefinition
        {
            Id = "explorer.separate-process",
            Category = TweakCategory.Shell,
            Title = "Abrir cada ventana del Explorador en su propio proceso",
            Description = "Cada ventana de carpeta corre por separado: si una se bloquea, las demás y la barra de " +
                          "tareas siguen vivas. Usa algo más de memoria por ventana.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Convenience,
            WhatCanBreak = "Consume más memoria RAM con muchas ventanas abiertas; en equipos con poca memoria puede " +
                           "sentirse más lento.",
            Requirements = UserOnly(requiresSignOut: true),
            Operations = Ops(UserDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "SeparateProcess", 1)),
            Sources = Src(ShellSource),
            SearchTerms = Terms("proceso separado", "explorador", "estabilidad", "ventanas de carpeta")
        },
        new TweakDefinition
        {
            Id = "keyboard.shorter-repeat-delay",
            Category = TweakCategory.Keyboard,
            Title = "Repetición de teclas más rápida al mantener pulsada",
            Description = "Reduce al mínimo la espera antes de que una tecla mantenida empiece a repetirse. Cierra " +
                          "sesión para que se aplique en todo el sistema.",
            Effect = TweakEffect.Convenience,
            Requirements = UserOnly(requiresSignOut: true),
            Operations = Ops(UserString(@"Control Panel\Keyboard", "KeyboardDelay", "0")),
            Sources = Src("https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfow"),
            SearchTerms = Terms("teclado", "repetición", "retraso de repetición", "teclas")
        }
    ];
}
