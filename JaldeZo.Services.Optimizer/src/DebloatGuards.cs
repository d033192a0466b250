using System.Security.Cryptography;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Reglas de bloqueo del módulo de optimización: nunca se desactivan servicios críticos del
/// sistema ni se desinstalan paquetes críticos, y los paquetes a eliminar salen de un patrón
/// validado.
/// </summary>
internal static class DebloatGuards
{
    /// <summary>Un token simple: letras, dígitos, punto, guion y guion bajo, sin comodines.</summary>
    private static readonly Regex PackageToken = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{2,63}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Nombre de servicio de Windows: letras, dígitos, punto, subrayado y guion.</summary>
    private static readonly Regex ServiceName = new(
        @"^[A-Za-z0-9_.\-]{1,256}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fragmentos de los paquetes protegidos. Se comparan por subcadena con el token pedido
    /// (ver <see cref="IsProtectedPackage"/>).
    /// </summary>
    private static readonly string[] ProtectedPackageFragments =
    [
        // Microsoft Store.
        "Microsoft.WindowsStore",
        "Microsoft.StorePurchaseApp",
        "Microsoft.Services.Store",

        // Shell.
        "Microsoft.Windows.ShellExperienceHost",
        "Microsoft.Windows.StartMenuExperienceHost",

        // Xbox / Game Pass.
        "Microsoft.GamingServices",
        "Microsoft.XboxIdentityProvider",
        "Microsoft.Xbox.TCUI",
        "Microsoft.XboxGameCallableUI",
        "Microsoft.GamingApp",

        // Edge y WebView2.
        "Microsoft.MicrosoftEdge",
        "Microsoft.Edge",
        "WebView2",
        "Microsoft.WebView",
        "Microsoft.Win32WebViewHost",

        // Componentes de runtime (WinUI/App Runtime, VCLibs, .NET).
        "Microsoft.WindowsAppRuntime",
        "Microsoft.VCLibs",
        "Microsoft.UI.Xaml",
        "Microsoft.NET.Native",

        // Núcleo del sistema.
        "Microsoft.DesktopAppInstaller",
        "Microsoft.SecHealthUI",
        "Microsoft.Windows.Search",
        "MicrosoftWindows.Client",
        "Microsoft.Windows.CloudExperienceHost",
        "Microsoft.AAD.BrokerPlugin",
        "Microsoft.AccountsControl",
        "Microsoft.LockApp",
        "Microsoft.CredDialogHost",
        "Microsoft.Windows.Apprep.ChxApp",
        "Microsoft.Windows.ContentDeliveryManager",
        "Microsoft.Windows.SecureAssessmentBrowser",
        "Microsoft.Windows.PeopleExperienceHost",
        "Microsoft.Windows.OOBENetworkConnectionFlow",
        "Microsoft.Windows.AssignedAccessLockApp",
        "windows.immersivecontrolpanel",
        "NcsiUwpApp",
        "Microsoft.HEVCVideoExtension",

        // Drivers y utilidades del fabricante.
        "NVIDIA",
        "Realtek",
        "AdvancedMicroDevices",
        "AppUp.Intel",
    ];

    /// <summary>
    /// Built once in the static constructor: the shared critical list plus the local architecture
    /// list plus the Game Pass services, all compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ProtectedServices;

    /// <summary>
    /// Servicios de Xbox / Game Pass: siempre protegidos, con un mensaje propio cuando se
    /// rechaza desactivarlos.
    /// </summary>
    private static readonly string[] GamePassServices =
    [
        "GamingServices",
        "GamingServicesNet",
        "XblAuthManager",
        "XblGameSave",
        "XboxNetApiSvc",
        "XboxGipSvc",
    ];

    /// <summary>
    /// A static constructor is used because the set is seeded from another class's list and then
    /// grows with GamePassServices; both arrays must be initialized before it runs, which field
    /// order in this class guarantees.
    /// </summary>
    static DebloatGuards()
    {
        ProtectedServices = new HashSet<string>(Win11DebloatService.CriticalProtectedServices, StringComparer.OrdinalIgnoreCase)
        {
            // Servicios de arquitectura crítica del módulo de optimización: ninguno se
            // desactiva aunque un ajuste lo pida, para no dejar el equipo sin scheduler,
            // sin Windows Update, etc.
            "Winmgmt", "BITS", "UsoSvc", "WaaSMedicSvc", "wscsvc", "BFE",
            "Schedule", "Sense", "SamSs", "gpsvc", "LanmanWorkstation", "LanmanServer",
            "StateRepository", "TokenBroker", "ProfSvc", "UserManager", "Wcmsvc", "NlaSvc",
            "nsi", "Power", "BrokerInfrastructure", "SystemEventsBroker",
            "CoreMessagingRegistrar", "KeyIso", "VaultSvc", "sppsvc", "InstallService",
            "TimeBrokerSvc", "ClipSVC", "LicenseManager", "wlidsvc", "AppXSvc",
        };

        // Xbox / Game Pass: también protegidos.
        foreach (string service in GamePassServices)
        {
            // Duplicates with the shared list are harmless: HashSet.Add just returns false.
            ProtectedServices.Add(service);
        }
    }

    /// <summary>
    /// Only picks the message text; it does not decide protection. The Game Pass match trims and
    /// ignores case, like IsProtectedService, so " xblgamesave " gets the Xbox wording.
    /// </summary>
    public static string ProtectedServiceMessage(string serviceName) =>
        GamePassServices.Contains(serviceName?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            ? $"El servicio '{serviceName}' es necesario para Xbox, Game Pass y los juegos de Microsoft Store y está protegido: JaldeZo nunca lo desactiva."
            : $"El servicio '{serviceName}' es crítico para la estabilidad del sistema operativo y está protegido contra desactivación accidental.";

    /// <summary>
    /// Null, empty or whitespace names are never protected; callers that go on to touch the
    /// registry must still validate the name separately.
    /// </summary>
    public static bool IsProtectedService(string serviceName) =>
        !string.IsNullOrWhiteSpace(serviceName) && ProtectedServices.Contains(serviceName.Trim());

    /// <summary>
    /// Returns the name untouched (not trimmed) so the registry path matches what was validated; a
    /// leading space fails the pattern and throws.
    /// </summary>
    public static string RequireServiceName(string serviceName)
    {
        // The pattern keeps backslashes out, so the name cannot climb out of the Services key when
        // appended to a path.
        if (string.IsNullOrWhiteSpace(serviceName) || !ServiceName.IsMatch(serviceName))
        {
            throw new ArgumentException($"Nombre de servicio no válido: '{serviceName}'.", nameof(serviceName));
        }

        return serviceName;
    }

    /// <summary>
    /// ¿El token designa un paquete crítico del sistema? Coincide por subcadena en cualquiera de
    /// los dos sentidos: el token contiene un fragmento protegido o un fragmento protegido
    /// contiene al token.
    /// </summary>
    public static bool IsProtectedPackage(string token) =>
        ProtectedPackageFragments.Any(fragment =>
            fragment.Contains(token, StringComparison.OrdinalIgnoreCase) ||
            token.Contains(fragment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Valida un patrón de comodín de la tanda de eliminación en bloque y lo normaliza: sin
    /// comodines adicionales ni espacios, solo un token simple, y nunca un paquete
    /// crítico del sistema.
    /// </summary>
    public static string NormalizePackagePattern(string rawPattern)
    {
        // The parameter name reported is "packagePattern" to match the caller's public argument
        // rather than this method's.
        ArgumentException.ThrowIfNullOrWhiteSpace(rawPattern, "packagePattern");

        // Strips one layer of outer spaces and all leading/trailing asterisks: "  *Microsoft.Bing*
        // " becomes "Microsoft.Bing". Inner asterisks remain and are rejected by the pattern
        // below.
        string token = rawPattern.Trim().Trim('*');
        // Length 3 to 64: one leading letter or digit plus 2 to 63 more characters, so "ab" fails
        // and "abc" passes.
        if (!PackageToken.IsMatch(token))
        {
            throw new ArgumentException(
                "Patrón de paquete no válido: solo se admiten letras, números, '.', '_' y '-' (mínimo 3 caracteres).",
                "packagePattern");
        }

        // Two-way substring match: "Xbox" is blocked because "Microsoft.XboxIdentityProvider"
        // contains it, and "Microsoft.VCLibs.140" because it contains "Microsoft.VCLibs". Very
        // short tokens like "Mic" are therefore always refused.
        if (IsProtectedPackage(token))
        {
            throw new InvalidOperationException(
                $"El paquete '{token}' es un componente crítico del sistema (incluye Xbox, Game Pass y Microsoft Store) y está protegido contra la desinstalación.");
        }

        // The returned token carries no wildcards; QuoteWildcard adds them back when building the
        // script.
        return token;
    }

    /// <summary>Envuelve el token en comodines para PowerShell: <c>'*Nombre*'</c>, comillado literal.</summary>
    public static string QuoteWildcard(string token) => PowerShellQuoting.QuoteLiteral("*" + token + "*");
}
