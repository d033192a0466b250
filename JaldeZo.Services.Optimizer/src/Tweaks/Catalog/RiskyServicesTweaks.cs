/*
 * Declares a fixed catalog of four tweak definitions, each of which disables one or two optional
 * Windows services. Every entry is built from the same small helpers: Disabled wraps a service
 * name in a start-type operation, AdminReboot supplies the shared requirements, and
 * CatalogBuilders packs the operations, sources and search terms. The entries share one source
 * constant and carry the same category and risk level. The only data that varies between them is
 * the text, the effect flag and which services are targeted.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

// Los servicios opcionales que el optimizador marca como riesgosos. Deshabilitarlos
// reduce superficie de ataque o carga de fondo, pero puede romper algo que el usuario sí usa: por
// eso cada uno va con su efecto real detallado (rompe / no mejora / por quién) y da
// admin + reinicio obligatorio porque apaga un servicio del equipo.
public static class RiskyServicesTweaks
{
    /// <summary>
    /// Every definition in All passes this one constant to CatalogBuilders.Src, so all four entries
    /// list the same single source. Changing it changes the cited source for every tweak in this
    /// catalog at once.
    /// </summary>
    private const string ServicesSource = "https://learn.microsoft.com/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server-2016";

    /// <summary>
    /// Produces one operation per service name, always with ServiceStartKind.Disabled. A tweak that
    /// targets several services passes one call per name to CatalogBuilders.Ops. For example, the
    /// UPnP entry passes two calls, for SSDPSRV and upnphost, so it yields two operations.
    /// </summary>
    private static ServiceStartTypeOperation Disabled(string name) => new(name, ServiceStartKind.Disabled);

    /// <summary>
    /// Creates a new requirements object on each call, so no two definitions share the same
    /// instance. Both flags are always true here, which means every tweak in this catalog requires
    /// administrator rights and a reboot.
    /// </summary>
    private static TweakRequirements AdminReboot() => new() { RequiresAdmin = true, RequiresReboot = true };

    /// <summary>
    /// The get-only auto-property with an initializer builds the list once, when the type is
    /// initialized. Every caller then sees the same four definitions, in the order written. All
    /// entries use TweakCategory.RiskyServices and TweakRisk.Risky, and each Id starts with
    /// "services.".
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // This is the only entry whose Effect is TweakEffect.Both; the other three use
            // TweakEffect.Security. Its search terms, like those of every entry, are lowercase and
            // include the service name itself, so the tweak can be found by that name.
            Id = "services.disable-compat-assistant", Category = TweakCategory.RiskyServices,
            Title = "Deshabilitar el Asistente para compatibilidad de programas (PcaSvc)",
            Description = "El servicio que detecta programas antiguos con problemas y ofrece corregirlos deja de funcionar. El ahorro de recursos es mínimo. Para que el servicio en marcha se detenga hay que reiniciar.",
            Risk = TweakRisk.Risky, Effect = TweakEffect.Both,
            WhatCanBreak = "Los programas antiguos dejan de recibir las correcciones automáticas de compatibilidad y las advertencias; pueden fallar sin aviso al abrirse.",
            ForWhom = "Equipos que solo usan software moderno y donde las ventanas de compatibilidad estorban.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el tipo de inicio original del servicio.",
            Requirements = AdminReboot(),
            Operations = CatalogBuilders.Ops(Disabled("PcaSvc")),
            Sources = CatalogBuilders.Src(ServicesSource),
            SearchTerms = CatalogBuilders.Terms("pcasvc", "compatibilidad", "asistente", "programas antiguos", "servicio"),
        },
        new TweakDefinition
        {
            Id = "services.disable-remote-desktop", Category = TweakCategory.RiskyServices,
            Title = "Deshabilitar Escritorio remoto (TermService)",
            Description = "Impide que el servicio de Escritorio remoto arranque, reduciendo la superficie de ataque desde la red. No mejora el rendimiento. Para que el servicio en marcha se detenga hay que reiniciar.",
            Risk = TweakRisk.Risky, Effect = TweakEffect.Security,
            WhatCanBreak = "No podrás entrar a este equipo con Escritorio remoto ni con herramientas que lo usan; si es un equipo al que solo accedes a distancia, quedarás sin acceso.",
            ForWhom = "Equipos de uso local que nunca se manejan a distancia.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; si ya no tienes acceso remoto, hazlo desde el teclado del equipo.",
            Requirements = AdminReboot(),
            Operations = CatalogBuilders.Ops(Disabled("TermService")),
            Sources = CatalogBuilders.Src(ServicesSource),
            SearchTerms = CatalogBuilders.Terms("termservice", "escritorio remoto", "rdp", "acceso remoto", "servicio"),
        },
        new TweakDefinition
        {
            Id = "services.disable-winrm", Category = TweakCategory.RiskyServices,
            Title = "Deshabilitar Administración remota de Windows (WinRM)",
            Description = "El servicio que permite ejecutar comandos de PowerShell y administrar el equipo desde otro PC deja de arrancar. Reduce la superficie de ataque y no mejora el rendimiento. Requiere reiniciar para detener el que esté en marcha.",
            Risk = TweakRisk.Risky, Effect = TweakEffect.Security,
            WhatCanBreak = "Dejan de funcionar PowerShell remoto, la administración desde otros equipos y algunas herramientas de gestión o virtualización que dependen de WinRM.",
            ForWhom = "Equipos domésticos que nunca se administran a distancia.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el tipo de inicio original del servicio.",
            Requirements = AdminReboot(),
            Operations = CatalogBuilders.Ops(Disabled("WinRM")),
            Sources = CatalogBuilders.Src(ServicesSource),
            SearchTerms = CatalogBuilders.Terms("winrm", "powershell remoto", "administración remota", "servicio"),
        },
        new TweakDefinition
        {
            Id = "services.disable-upnp-discovery", Category = TweakCategory.RiskyServices,
            Title = "Deshabilitar el descubrimiento SSDP y UPnP (SSDPSRV, upnphost)",
            Description = "Los servicios que descubren dispositivos de la red (televisores, impresoras, routers) y abren puertos automáticamente dejan de arrancar. Reduce la exposición en redes no confiables. Requiere reiniciar para detener los que estén en marcha.",
            Risk = TweakRisk.Risky, Effect = TweakEffect.Security,
            WhatCanBreak = "Puede fallar la detección de dispositivos DLNA, el envío a televisores y la apertura automática de puertos que usan algunos juegos y apps de videollamada.",
            ForWhom = "Equipos que se conectan a redes públicas o compartidas y no usan dispositivos UPnP.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el inicio original de ambos servicios.",
            Requirements = AdminReboot(),
            Operations = CatalogBuilders.Ops(Disabled("SSDPSRV"), Disabled("upnphost")),
            Sources = CatalogBuilders.Src(ServicesSource),
            SearchTerms = CatalogBuilders.Terms("ssdp", "upnp", "ssdpsrv", "upnphost", "dlna", "descubrimiento", "red"),
        },
    ];
}
