/*
 * Declares three service tweaks that change a service's start type to Manual rather than writing a
 * registry value. Each entry gets its operation from the Manual helper, uses MachineWide()
 * requirements and cites one shared reference address.
 */
using JaldeZo.Core.Tweaks;
using static JaldeZo.Services.Optimizer.Tweaks.Catalog.CatalogBuilders;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Ajustes que ponen un servicio en inicio "Manual".
///
/// Cada uno es una operacion ServiceStartType, de modo que el catalogo los
/// trata igual que al resto de ajustes.
/// </summary>
public static class ServicesTweaks
{
    /// <summary>
    /// One reference address shared by all three entries. It is joined from two literals, which a
    /// const allows because both parts are compile-time constants.
    /// </summary>
    private const string ServicesSource =
        "https://learn.microsoft.com/windows-server/security/windows-services/" +
        "security-guidelines-for-disabling-system-services-in-windows-server-2016";

    /// <summary>
    /// Builds one ServiceStartTypeOperation per call from a service name and
    /// ServiceStartKind.Manual, so each entry lists only the name, for example Manual("DoSvc"). The
    /// entries pass short names (DoSvc, CDPSvc, DusmSvc), not display names. The name is passed
    /// through unchanged.
    /// </summary>
    private static ServiceStartTypeOperation Manual(string name) =>
        new(name, ServiceStartKind.Manual);

    /// <summary>
    /// Built once and returned unchanged, in the written order. The first entry sets neither Risk
    /// nor WhatCanBreak, so it keeps TweakDefinition's defaults. The other two are Low risk and
    /// include a WhatCanBreak note.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // Ids use the services. prefix, then the service area, then -manual. This matches the
            // single start kind this class produces.
            Id = "services.delivery-optimization-manual",
            Category = TweakCategory.Services,
            Title = "Optimización de entrega en inicio Manual (DoSvc)",
            Description = "El servicio que comparte y descarga actualizaciones deja de arrancar con Windows y solo se " +
                          "inicia si algo lo pide. En la mayoría de equipos viene en Automático (inicio retrasado). Las " +
                          "actualizaciones siguen descargándose.",
            Effect = TweakEffect.PerformanceGain,
            Requirements = MachineWide(),
            Operations = Ops(Manual("DoSvc")),
            Sources = Src(ServicesSource),
            SearchTerms = Terms("dosvc", "optimización de entrega", "servicio", "segundo plano", "actualizaciones")
        },
        new TweakDefinition
        {
            Id = "services.connected-devices-manual",
            Category = TweakCategory.Services,
            Title = "Plataforma de dispositivos conectados en Manual (CDPSvc)",
            Description = "El servicio de Compartir cerca, enviar a otros dispositivos y sincronizar con el teléfono " +
                          "deja de arrancar solo con Windows. En la mayoría de equipos viene en Automático. Se inicia " +
                          "si una app lo necesita.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Convenience,
            WhatCanBreak = "Compartir cerca, Vincular con el teléfono y la sincronización entre dispositivos pueden " +
                           "tardar en funcionar o fallar.",
            Requirements = MachineWide(),
            Operations = Ops(Manual("CDPSvc")),
            Sources = Src(ServicesSource),
            SearchTerms = Terms("cdpsvc", "compartir cerca", "dispositivos conectados", "teléfono", "servicio")
        },
        new TweakDefinition
        {
            Id = "services.data-usage-manual",
            Category = TweakCategory.Services,
            Title = "Uso de datos de red en inicio Manual (DusmSvc)",
            Description = "El servicio que cuenta cuántos datos gasta cada app deja de arrancar con Windows. En la " +
                          "mayoría de equipos viene en Automático. El ahorro de memoria es pequeño.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Convenience,
            WhatCanBreak = "Ajustes > Red > Uso de datos puede mostrar cifras incompletas, y los límites de datos en " +
                           "redes con medidor no se vigilan.",
            Requirements = MachineWide(),
            Operations = Ops(Manual("DusmSvc")),
            Sources = Src(ServicesSource),
            SearchTerms = Terms("dusmsvc", "uso de datos", "datos móviles", "medidor", "servicio")
        }
    ];
}
