/*
 * Lists seven hardening and privacy tweak definitions, each with user-facing text, MachineWide()
 * requirements and a single MachineDword operation that names a key path, a value name and a
 * number. The class only describes these changes; consumers read All and apply the operations
 * themselves.
 */
using JaldeZo.Core.Tweaks;
using static JaldeZo.Services.Optimizer.Tweaks.Catalog.CatalogBuilders;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// All seven entries use MachineWide() for Requirements, where RiskyTweaks uses AdminReboot(). Five
/// entries set Risk to Low. The WDigest and lock-screen entries set neither Risk nor WhatCanBreak,
/// so those two properties keep whatever default TweakDefinition gives them. Any code that filters
/// or sorts by risk will see those two at that default, not at Low.
/// </summary>
public static class SecurityTweaks
{
    /// <summary>
    /// Key shared by both AutoRun entries. NoDriveTypeAutoRun gets 255, which is 0xFF with every
    /// bit of the byte set, matching the title's all-drives scope. NoAutorun gets 1. Each entry's
    /// single operation names only its own value, so applying one entry does not write the other.
    /// </summary>
    private const string ExplorerPolicies = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    /// <summary>
    /// Reference address shared by both AutoRun entries, so the two cite the same source. The other
    /// five entries pass their own address inline.
    /// </summary>
    private const string AutoRunSource = "https://learn.microsoft.com/windows/win32/shell/autoplay-reg";

    /// <summary>
    /// Built once on first use of the class and returned on every read, in the written order. Six
    /// entries are in the Security category. The last one is in Privacy even though it sits in this
    /// class, so grouping tweaks by class and grouping them by Category do not give the same sets.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // Written numbers follow each value name. Switches named No, Deny, Dont or Disable get
            // 1: NoAutorun, fDenyTSConnections, DontDisplayLastUserName and
            // DisableLockScreenAppNotifications. Switches named Use or Allow get 0:
            // UseLogonCredential and AllowInsecureGuestAuth. NoDriveTypeAutoRun is the exception,
            // with 255 acting as a bit set. In each case the number chosen blocks the behaviour
            // named in the Title, and a new entry should pick its value by the same reading.
            Id = "security.disable-autorun-all-drives",
            Category = TweakCategory.Security,
            Title = "Desactivar AutoRun en todas las unidades",
            Description = "Windows deja de ejecutar o sugerir programas al insertar discos, memorias USB o unidades " +
                          "de red. Los dispositivos se abren desde el Explorador con normalidad.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Los instaladores en CD o DVD ya no arrancan solos; hay que abrir el disco y ejecutar el " +
                           "programa a mano.",
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(ExplorerPolicies, "NoDriveTypeAutoRun", 255)),
            Sources = Src(AutoRunSource),
            SearchTerms = Terms("autorun", "usb", "unidades", "malware", "endurecimiento")
        },
        new TweakDefinition
        {
            Id = "security.disable-autorun-commands",
            Category = TweakCategory.Security,
            Title = "Ignorar los comandos de autorun.inf",
            Description = "Windows ya no ejecuta los comandos que un disco o una memoria USB trae en su archivo " +
                          "autorun.inf. Es una vía clásica de propagación de virus por memorias USB.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Algunos discos antiguos que dependen de autorun.inf dejan de abrir su menú de instalación " +
                           "por sí solos.",
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(ExplorerPolicies, "NoAutorun", 1)),
            Sources = Src(AutoRunSource),
            SearchTerms = Terms("autorun.inf", "usb", "virus", "endurecimiento")
        },
        new TweakDefinition
        {
            Id = "security.deny-remote-desktop",
            Category = TweakCategory.Security,
            Title = "Bloquear las conexiones de Escritorio remoto",
            Description = "Impide que otros equipos se conecten a este por Escritorio remoto (RDP). En Windows Home " +
                          "y en la mayoría de equipos ya viene bloqueado; esto garantiza que siga así.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Si usas Escritorio remoto para entrar a este equipo desde otro, dejará de funcionar hasta " +
                           "que lo reviertas.",
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(@"SYSTEM\CurrentControlSet\Control\Terminal Server",
                "fDenyTSConnections", 1)),
            Sources = Src("https://learn.microsoft.com/windows-server/remote/remote-desktop-services/clients/" +
                          "remote-desktop-allow-access"),
            SearchTerms = Terms("rdp", "escritorio remoto", "conexiones entrantes", "endurecimiento")
        },
        new TweakDefinition
        {
            Id = "security.hide-last-user-name",
            Category = TweakCategory.Security,
            Title = "No mostrar el último usuario en el inicio de sesión",
            Description = "La pantalla de inicio de sesión deja de mostrar el nombre de la última cuenta que entró. " +
                          "Útil en equipos compartidos o que se usan en público.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.Convenience,
            WhatCanBreak = "Tendrás que escribir tu nombre de usuario completo cada vez que inicies sesión.",
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                "DontDisplayLastUserName", 1)),
            Sources = Src("https://learn.microsoft.com/windows/security/threat-protection/security-policy-settings/" +
                          "interactive-logon-do-not-display-last-user-name"),
            SearchTerms = Terms("último usuario", "inicio de sesión", "pantalla de bloqueo", "privacidad")
        },
        new TweakDefinition
        {
            Id = "security.wdigest-no-plaintext",
            Category = TweakCategory.Security,
            Title = "Impedir contraseñas en texto claro en memoria (WDigest)",
            Description = "Garantiza que Windows no guarde tu contraseña en texto claro en memoria para el protocolo " +
                          "antiguo WDigest. En Windows 10 y 11 ya es así por defecto; esto evita que un programa lo " +
                          "cambie.",
            Effect = TweakEffect.PerformanceGain,
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest",
                "UseLogonCredential", 0)),
            Sources = Src("https://support.microsoft.com/help/2871997"),
            SearchTerms = Terms("wdigest", "credenciales", "contraseñas", "lsass", "endurecimiento")
        },
        new TweakDefinition
        {
            Id = "security.block-insecure-guest-logons",
            Category = TweakCategory.Security,
            Title = "Bloquear inicios de sesión de invitado inseguros en redes",
            Description = "Impide conectarse a carpetas compartidas que permiten entrar como invitado sin firma ni " +
                          "cifrado. Evita que alguien en la red te suplante un recurso compartido.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Algunos NAS, routers con USB y equipos antiguos que comparten sin contraseña dejarán de " +
                           "abrirse desde este PC.",
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                "AllowInsecureGuestAuth", 0)),
            Sources = Src("https://learn.microsoft.com/windows-server/storage/file-server/" +
                          "enable-insecure-guest-logons-smb2-and-smb3"),
            SearchTerms = Terms("smb", "invitado", "carpetas compartidas", "nas", "red")
        },
        new TweakDefinition
        {
            Id = "privacy.disable-lockscreen-app-notifications",
            Category = TweakCategory.Privacy,
            Title = "Ocultar notificaciones de apps en la pantalla de bloqueo",
            Description = "Las apps dejan de mostrar avisos en la pantalla de bloqueo, donde cualquiera que pase puede " +
                          "leerlos. Los avisos siguen apareciendo en el centro de notificaciones al iniciar sesión.",
            Effect = TweakEffect.Convenience,
            Requirements = MachineWide(),
            Operations = Ops(MachineDword(@"SOFTWARE\Policies\Microsoft\Windows\System",
                "DisableLockScreenAppNotifications", 1)),
            Sources = Src("https://learn.microsoft.com/windows/privacy/" +
                          "manage-connections-from-windows-operating-system-components-to-microsoft-services"),
            SearchTerms = Terms("pantalla de bloqueo", "notificaciones", "privacidad", "avisos")
        }
    ];
}
