using System.Text.RegularExpressions;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>Listas de procesos y patrones que protegen durante ZERO.</summary>
internal static class ZeroModeNameLists
{
    /// <summary>
    /// Matching ignores case, so lookups work on names as reported by Windows, e.g. "MsMpEng" or
    /// "STEAM".
    /// </summary>
    private static HashSet<string> Set(params string[] names) => new(names, StringComparer.OrdinalIgnoreCase);

    /// <summary>Componentes de plataforma que nunca se tocan: prefijo del nombre o anclaje en su carpeta.</summary>
    public static bool IsPlatformComponent(string name, string? path)
        => ComponentNamePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
           || ContainsAny(path, ComponentPathFragments);

    /// <summary>VPN y acceso remoto dentro del grupo protegido de red.</summary>
    public static bool IsVpnFamily(string name) => VpnPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>¿Contiene <paramref name="value"/> alguno de los fragmentos, en cualquier mayúscula?</summary>
    public static bool ContainsAny(string? value, IEnumerable<string> fragments)
        => value is not null && fragments.Any(f => value.Contains(f, StringComparison.OrdinalIgnoreCase));

    /// <summary>Instaladores y servicios de actualización de Windows: no se cierran en un instante.</summary>
    public static readonly HashSet<string> WindowsInstallers = Set(
        "msiexec", "trustedinstaller", "tiworker", "wuauclt", "usoclient", "wusa", "dismhost",
        "musnotification", "windowsupdateassistant");

    /// <summary>Protección propia de Windows, activa o en vuelo.</summary>
    public static readonly HashSet<string> WindowsSecurityComponents = Set(
        "securityhealthsystray", "mpdefendercoreservice", "smartscreen", "mpcmdrun", "defendersessionhelper", "securityhealthservice");

    /// <summary>Antivirus de terceros.</summary>
    public static readonly HashSet<string> SecurityVendors = Set(
        "avp", "avpui",                                  // Kaspersky
        "avastsvc", "avastui", "avgsvc", "avgui",        // Avast y AVG
        "bdagent", "bdservicehost", "vsserv",            // Bitdefender
        "mbam", "mbamtray", "mbamservice",               // Malwarebytes
        "nortonui", "nsbu",                              // Norton
        "mcshield", "mcuicnt",                           // McAfee
        "mfemms", "ekrn", "egui",                        // McAfee y ESET
        "sentinelagent", "sentinelui",                   // SentinelOne
        "csfalconservice", "csfalconcontainer",          // CrowdStrike
        "sophosui", "sophosfs", "savservice",            // Sophos
        "hmpalert", "wrsa",                              // HitmanPro, Webroot
        "cylancesvc", "repmgr", "pccntmon", "tmbmsrv");  // Cylance, TrendMicro

    /// <summary>VPN y herramientas de acceso remoto.</summary>
    public static readonly HashSet<string> VpnAndRemote = Set(
        "mstsc", "rdpclip", "rdpinput", "msra", "anydesk", "teamviewer", "teamviewer_service", "tv_w32", "tv_x64", "rustdesk",
        "parsecd", "remoting_host", "ssh", "ssh-agent", "putty", "kitty", "plink", "openvpn", "openvpn-gui", "openvpnserv", "wireguard", "wg",
        "nordvpn", "nordvpn-service", "expressvpn", "expressvpnd", "protonvpn", "mullvad-vpn", "mullvad-daemon",
        "tailscale", "tailscale-ipn", "warp-svc", "warp-taskbar", "forticlient", "fortitray", "vpnui", "vpnagent",
        "pulsesecure", "zerotier_desktop_ui", "zerotier-one_x64", "windscribe", "surfshark", "cyberghost", "hamachi-2-ui", "logmein", "vncviewer", "tvnserver");

    /// <summary>Lanzadores de juegos y sus helpers.</summary>
    public static readonly HashSet<string> GameLaunchers = Set(
        "steam", "steamwebhelper", "steamservice",
        "epicgameslauncher", "epicwebhelper",
        "battle.net", "eadesktop", "eabackgroundservice", "origin", "ealauncher", "eacefsubprocess", "eaconnect_microservice", "easteamproxy", "ealocalhostlauncher",
        "upc", "ubisoftconnect", "uplay",
        "galaxyclient", "galaxyclient helper",
        "riotclientservices", "riotclientux",
        "xboxapp", "gamingservicesui",
        "rockstarlauncher",
        "gog galaxy", "itch", "playnite.desktopapp", "playnite.fullscreenapp");

    /// <summary>Sincronizadores de nube: sus motores y helpers.</summary>
    public static readonly HashSet<string> CloudClients = Set(
        "onedrive", "dropbox", "googledrivefs", "googledrive", "drivefs", "megasync", "boxsync", "pcloud", "syncthing",
        "nextcloud", "icloudservices", "iclouddrive", "insync");

    /// <summary>
    /// Substring fragments, not whole names: any name containing "backup" matches, e.g.
    /// "mybackuptool".
    /// </summary>
    public static readonly string[] BackupFragments =
        ["backup", "veeam", "acronis", "macrium", "reflect", "duplicati", "filehistory", "cobian"];

    /// <summary>
    /// Broad on purpose: "update" also matches names such as "googleupdate" or "updater".
    /// </summary>
    public static readonly string[] InstallerFragments = ["setup", "install", "unins", "update", "patcher"];

    /// <summary>Carpetas de biblioteca de juegos: su ejecutable es de juego aunque el lanzador suelto no.</summary>
    public static readonly string[] GameLibraryFragments =
    {
        @"\steamapps\common\", @"\epic games\", @"\gog galaxy\games\", @"\gog games\", @"\riot games\", @"\xboxgames\",
        @"\battle.net\games\", @"\ubisoft game launcher\games\", @"\ea games\", @"\origin games\",
        @"\electronic arts\ea sports", @"\ea sports fc",
    };

    /// <summary>Prefijos (minúsculas) de las VPN y del acceso remoto.</summary>
    public static readonly string[] VpnPrefixes =
    {
        "protonvpn", "nordvpn", "expressvpn", "mullvad", "openvpn", "wireguard", "tailscale",
        "windscribe", "surfshark", "cyberghost", "forticlient", "anydesk", "teamviewer", "zerotier",
    };

    /// <summary>Carpetas raíz de lanzadores: nunca se cierran.</summary>
    public static readonly string[] LauncherPathFragments =
    {
        @"\electronic arts\ea desktop\", @"\ea app\", @"\epic games\launcher\", @"\steam\bin\", @"\steam\steamui\",
        @"\riot games\riot client\", @"\ubisoft game launcher\", @"\gog galaxy\",
    };

    /// <summary>Carpetas de juegos dentro de la carpeta de un lanzador.</summary>
    public static readonly string[] GameInsideLauncherFragments = { @"\games\", @"\steamapps\common\" };

    /// <summary>Nombres internos de los juegos de EA que no llevan nombre de lanzador.</summary>
    public static readonly Regex GameNamePattern = new(@"^(fc|fifa)\d{2}(_\w+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Prefijos (minúsculas) de los componentes de plataforma.</summary>
    public static readonly string[] ComponentNamePrefixes =
    {
        "gameinput", "nvcontainer", "nvidia ", "nvsphelper", "nvdisplay", "nvcplui", "razerappengine", "razer ",
        "rzsdkservice", "rtkaud", "rtkngui", "phoneexperiencehost", "crossdevice", "yourphone", "msedgewebview2",
    };

    /// <summary>Carpetas de fabricante de los componentes de plataforma.</summary>
    public static readonly string[] ComponentPathFragments =
    {
        @"\microsoft gameinput\", @"\gameinput\",
        @"\microsoft\edgewebview\", @"\microsoft\edgecore\", @"\microsoft shared\",
        @"\windowsapps\microsoft.windows", @"\windowsapps\microsoftwindows.", @"\windowsapps\microsoft.yourphone",
        @"\windowsapps\microsoft.xbox", @"\windowsapps\microsoft.gaming", @"\windowsapps\microsoft.winget",
        @"\nvidia corporation\", @"\nvidia\", @"\razer\", @"\realtek\", @"\amd\", @"\ati technologies\", @"\intel\",
    };
}
