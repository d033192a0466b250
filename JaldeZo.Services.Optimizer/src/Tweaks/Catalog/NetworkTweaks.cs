/*
 * Declares ten machine-wide network and security settings as TweakDefinition records. Each one
 * writes a single DWORD through MachineDword under a relative SYSTEM or SOFTWARE path, so none of
 * them touches per-user keys. Eight entries take their requirements from MachineWide; the IPv6
 * tunnel and SMB1 entries spell out RequiresAdmin and RequiresReboot inline. Effect is
 * RevertedInstantlyByApp for the two DNS cache entries and the connectivity probe, and
 * RequiresReboot for the other seven. Six entries carry Moderate risk with a WhatCanBreak note.
 * The DNS pair, delivery optimization and remote assistance entries leave both fields at their
 * defaults.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

// SOURCES: https://learn.microsoft.com/windows-server/networking/dns/dns-top
public static class NetworkTweaks
{
    /// <summary>
    /// Relative key with no root, used only by the two DNS cache entries; every other entry passes
    /// its own path literal. The two entries write different value names beneath it,
    /// MaxNegativeCacheTtl and MaxCacheTtl, so applying one does not overwrite the other.
    /// </summary>
    private const string DnsParams = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters";
    /// <summary>
    /// Reference shared by the two DNS entries. Every other entry passes its own reference string
    /// to Src, except the connectivity probe entry, which calls Src with no argument.
    /// </summary>
    private const string DnsSource = "https://learn.microsoft.com/windows-server/networking/dns/dns-top";

    /// <summary>
    /// Built once by the static initializer and returned unchanged on every read, in declaration
    /// order. The cap entry's 3600 is 60 × 60 seconds, which is one hour. Its description gives
    /// 86400 (24 × 3600) as the previous ceiling, so cached answers live at most a twenty-fourth as
    /// long. The negative-cache entry writes 0 against a stated 900 (15 × 60). In this list, each
    /// entry marked Moderate pairs Risk with a WhatCanBreak sentence. Adding another risky tweak
    /// here therefore means writing both fields.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        new()
        {
            // Every Id here begins with "network." and every Category is Network, unlike the
            // Explorer catalogs, where prefix and category differ. This entry writes 0 through
            // MachineDword. According to its Description, a failed name would otherwise be
            // remembered for 900 s, and with 0 each lookup of that name is asked again. Its Effect
            // is RevertedInstantlyByApp even though it writes a machine key, so Effect is chosen
            // per entry rather than by hive.
            Id = "network.dns-no-negative-cache",
            Category = TweakCategory.Network,
            Title = "No recordar las búsquedas DNS fallidas",
            Description = "Windows guarda 15 minutos (900 s) que un nombre no existía. Con este ajuste lo vuelve a consultar cada vez, útil si un sitio o un equipo de tu red acaba de volver a estar disponible. No hace más rápida la red.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(DnsParams,
                "MaxNegativeCacheTtl", 0)),
            Sources = CatalogBuilders.Src(DnsSource),
            SearchTerms = CatalogBuilders.Terms("dns", "caché dns", "negativa", "no se puede resolver", "nombre no encontrado"),
        },
        new()
        {
            Id = "network.dns-cache-ttl-cap",
            Category = TweakCategory.Network,
            Title = "Limitar a 1 hora la caché DNS",
            Description = "Windows guarda las respuestas DNS hasta 24 horas (86400 s) si el servidor lo indica. Con este ajuste no las conserva más de 1 hora, así sigues los cambios de dirección de un sitio más pronto. Habrá algunas consultas DNS más.",
            Effect = TweakEffect.RevertedInstantlyByApp,
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(DnsParams,
                "MaxCacheTtl", 3600)),
            Sources = CatalogBuilders.Src(DnsSource),
            SearchTerms = CatalogBuilders.Terms("dns", "caché dns", "ttl", "dirección antigua", "flushdns"),
        },
        new()
        {
            Id = "network.disable-ipv6-tunnels",
            Category = TweakCategory.Network,
            Title = "Apagar los túneles IPv6 (Teredo, 6to4, ISATAP)",
            Description = "Desactiva las interfaces de túnel que envuelven IPv6 dentro de IPv4. IPv6 nativo y IPv4 siguen funcionando. Requiere reiniciar.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RequiresReboot,
            WhatCanBreak = "El chat de voz y las partidas de Xbox que usan Teredo, y algunas VPN o redes de empresa con DirectAccess, pueden dejar de conectar.",
            Requirements = new() { RequiresAdmin = true, RequiresReboot = true },
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 1)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/troubleshoot/windows-server/networking/configure-ipv6-in-windows"),
            SearchTerms = CatalogBuilders.Terms("ipv6", "teredo", "isatap", "6to4", "túnel"),
        },
        new()
        {
            Id = "network.disable-llmnr",
            Category = TweakCategory.Network,
            Title = "Desactivar la resolución de nombres LLMNR",
            Description = "Windows deja de preguntar por nombres de equipos a toda la red local cuando el DNS no responde. Reduce el riesgo de suplantación de nombres en redes poco confiables (cafés, hoteles).",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RequiresReboot,
            WhatCanBreak = "En una red doméstica sin DNS propio, un equipo o impresora que solo se encuentra por su nombre puede dejar de aparecer; usa su dirección IP.",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/client-management/mdm/policy-csp-admx-dnsclient"),
            SearchTerms = CatalogBuilders.Terms("llmnr", "multicast", "nombres de red", "suplantación", "seguridad"),
        },
        new()
        {
            Id = "network.disable-smb1-server",
            Category = TweakCategory.Network,
            Title = "No compartir archivos con el protocolo SMB1 (antiguo)",
            Description = "Tu equipo deja de aceptar conexiones SMB1, un protocolo viejo e inseguro. Si SMB1 no está instalado (lo normal en Windows 11) el ajuste no cambia nada. Se aplica al reiniciar el servicio de archivos compartidos o el equipo.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RequiresReboot,
            WhatCanBreak = "Equipos, NAS o escáneres muy antiguos que solo hablan SMB1 no podrán entrar a tus carpetas compartidas.",
            Requirements = new() { RequiresAdmin = true, RequiresReboot = true },
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows-server/storage/file-server/troubleshoot/detect-enable-and-disable-smbv1-v2-v3"),
            SearchTerms = CatalogBuilders.Terms("smb1", "smb", "carpetas compartidas", "wannacry", "seguridad"),
        },
        new()
        {
            Id = "network.disable-connectivity-probe",
            Category = TweakCategory.Network,
            Title = "No comprobar internet con los servidores de Microsoft",
            Description = "Windows deja de consultar una página de Microsoft cada vez que te conectas para saber si hay internet. Evita ese contacto automático.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RevertedInstantlyByApp,
            WhatCanBreak = "El icono de red puede mostrar «sin internet» aunque sí haya, y las redes con portal cautivo (hoteles, aeropuertos) no abrirán solas su página de acceso.",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet", "EnableActiveProbing", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("conectividad", "sin internet", "msftconnecttest", "portal cautivo", "privacidad"),
        },
        new()
        {
            Id = "network.delivery-optimization-http-only",
            Category = TweakCategory.Network,
            Title = "Descargar actualizaciones solo desde Microsoft",
            Description = "Windows ya no comparte partes de las actualizaciones con otros equipos ni las pide a ellos (optimización de entrega). Tu conexión no se usa para subir datos a terceros.",
            Effect = TweakEffect.RequiresReboot,
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/deployment/do/waas-delivery-optimization-reference"),
            SearchTerms = CatalogBuilders.Terms("optimización de entrega", "actualizaciones", "subida", "ancho de banda", "p2p"),
        },
        new()
        {
            Id = "network.disable-remote-assistance",
            Category = TweakCategory.Network,
            Title = "Bloquear las invitaciones de Asistencia remota",
            Description = "Nadie puede conectarse a tu equipo con una invitación de Asistencia remota de Windows (msra). No afecta a Escritorio remoto ni a Asistencia rápida.",
            Effect = TweakEffect.RequiresReboot,
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp", 0)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/client-management/mdm/policy-csp-remoteassistance"),
            SearchTerms = CatalogBuilders.Terms("asistencia remota", "msra", "invitación", "acceso remoto", "seguridad"),
        },
        new()
        {
            Id = "network.disable-wpad",
            Category = TweakCategory.Network,
            Title = "No buscar proxy automáticamente (WPAD)",
            Description = "Las apps que usan WinHTTP (servicios de Windows) dejan de buscar un archivo de proxy en la red. Evita que alguien en una red ajena te imponga un proxy.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RequiresReboot,
            WhatCanBreak = "En redes de empresa o colegio que usan configuración automática de proxy, algunos servicios de Windows dejarán de salir a internet.",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DisableWpad", 1)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/security-updates/securitybulletins/2016/ms16-077"),
            SearchTerms = CatalogBuilders.Terms("wpad", "proxy", "autodetectar", "winhttp", "seguridad"),
        },
        new()
        {
            Id = "network.restrict-anonymous",
            Category = TweakCategory.Network,
            Title = "No listar cuentas ni recursos a conexiones anónimas",
            Description = "Quien se conecte a tu equipo sin usuario ni contraseña ya no puede ver la lista de cuentas y carpetas compartidas. Es una medida de seguridad que no cambia el uso normal.",
            Risk = TweakRisk.Moderate,
            Effect = TweakEffect.RequiresReboot,
            WhatCanBreak = "Dispositivos o programas muy antiguos que exploran la red sin credenciales pueden dejar de ver tus recursos.",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SYSTEM\CurrentControlSet\Control\Lsa", "RestrictAnonymous", 1)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/security/threat-protection/security-policy-settings/network-access-do-not-allow-anonymous-enumeration-of-sam-accounts-and-shares"),
            SearchTerms = CatalogBuilders.Terms("anónimo", "sesión nula", "enumeración", "carpetas compartidas", "seguridad"),
        },
    };
}
