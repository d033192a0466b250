/*
 * Builds four Microsoft Edge policy entries, each of which writes a DWORD 0 to one named value
 * under the machine-wide Edge policy key. All of them go through the Edge factory. That factory
 * appends the managed-browser notice to the description, marks the entry low risk and immediate,
 * and requires admin rights through MachineWide(). Two entries belong to the Background category
 * and two to Privacy.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Políticas de Microsoft Edge que el perfil puede fijar en el equipo.</summary>
/// <remarks>
/// Van bajo <c>HKLM\SOFTWARE\Policies\Microsoft\Edge</c>, igual que las directivas de la plantilla
/// oficial <c>MSEdge.admx</c>. La descripción de cada ajuste advierte que Edge mostrará el aviso
/// de ajustes administrados por tu organización.
/// </remarks>
public static class BrowserTweaks
{
    /// <summary>
    /// The key is relative and is combined with the LocalMachine hive by MachineDword. That is why
    /// every entry here needs admin rights.
    /// </summary>
    private const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string EdgeSource = "https://learn.microsoft.com/deployedge/microsoft-edge-policies";
    /// <summary>
    /// The leading space separates this sentence from the description it is appended to. Every
    /// description in this file therefore ends with the managed notice.
    /// </summary>
    private const string Managed = " Edge mostrará el aviso «Administrado por tu organización».";

    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        Edge("background.edge-no-background", TweakCategory.Background,
            "Edge: no seguir en segundo plano al cerrarlo",
            "Al cerrar la última ventana, Edge termina por completo en lugar de quedarse residente en memoria.",
            "BackgroundModeEnabled",
            "Las notificaciones de sitios web y las extensiones que trabajan en segundo plano solo llegan con Edge abierto.",
            "edge", "segundo plano", "memoria", "navegador"),

        Edge("background.edge-no-startup-boost", TweakCategory.Background,
            "Edge: desactivar el «Inicio rápido»",
            "Edge deja de precargarse al iniciar sesión. Ahorra memoria y algo de arranque.",
            "StartupBoostEnabled",
            "La primera vez que abras Edge tras iniciar sesión tardará un poco más.",
            "edge", "inicio rápido", "startup boost", "arranque"),

        Edge("privacy.edge-no-recommendations", TweakCategory.Privacy,
            "Edge: quitar sugerencias y avisos promocionales",
            "Edge deja de mostrar recomendaciones y notificaciones promocionales de Microsoft.",
            "ShowRecommendationsEnabled",
            "Dejas de ver novedades y consejos de funciones de Edge.",
            "edge", "sugerencias", "promociones", "anuncios"),

        Edge("privacy.edge-no-rewards", TweakCategory.Privacy,
            "Edge: ocultar Microsoft Rewards",
            "Edge oculta la experiencia de Microsoft Rewards (puntos y ofertas).",
            "ShowMicrosoftRewards",
            "Dejas de acumular o ver tus puntos de Rewards desde Edge; en el sitio web siguen disponibles.",
            "edge", "rewards", "puntos", "recompensas")
    };

    /// <summary>
    /// Unlike the other factories, this one takes the full id as given and the category per call.
    /// The value parameter is the name of the registry value, not its data; the data is always 0.
    /// For example, "StartupBoostEnabled" writes DWORD 0 to that value under the Edge policy key.
    /// </summary>
    private static TweakDefinition Edge(string id, TweakCategory category, string title,
        string description, string value, string whatCanBreak, params string[] terms) => new()
    {
        Id = id,
        Category = category,
        Title = title,
        Description = description + Managed,
        Risk = TweakRisk.Low,
        Effect = TweakEffect.Immediate,
        WhatCanBreak = whatCanBreak,
        Requirements = CatalogBuilders.MachineWide(),
        Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(EdgePolicy, value, 0)),
        Sources = CatalogBuilders.Src(EdgeSource),
        SearchTerms = CatalogBuilders.Terms(terms)
    };
}
