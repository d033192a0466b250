using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace JaldeZo.Infrastructure;

/// <summary>Resultado de resolver un comando que puede ejecutarse, o el motivo por el que no.</summary>
public sealed record ToolResolution(string? Path, string? Error)
{
    /// <summary>True cuando la resolución dio una ruta del ejecutable a lanzar.</summary>
    public bool IsResolved => Path is not null;

    /// <summary>
    /// Exactly one of Path and Error is set.
    /// </summary>
    internal static ToolResolution Ok(string path) => new(path, null);

    internal static ToolResolution Refused(string error) => new(null, error);
}

/// <summary>
/// Resuelve nombres de herramienta a rutas absolutas de confianza antes de ejecutarlos en
/// modo administrador. Jamás se deja que CreateProcess descubra un ejecutable relativo o por
/// PATH: el PATH del sistema y del usuario puede contener carpetas escribibles por usuarios sin
/// privilegios.
/// </summary>
public sealed class SystemToolResolver
{
    private const string NvidiaSmi = "nvidia-smi.exe";
    private const string Smartctl = "smartctl.exe";
    private const string Winget = "winget.exe";

    /// <summary>
    /// Herramientas de System32, con su ruta relativa a esa carpeta. La lista es deliberadamente
    /// cerrada: JaldeZo solo ejecuta por nombre estas herramientas del sistema.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> System32Tools =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sc.exe"] = "sc.exe",
            ["reg.exe"] = "reg.exe",
            ["powercfg.exe"] = "powercfg.exe",
            ["schtasks.exe"] = "schtasks.exe",
            ["netsh.exe"] = "netsh.exe",
            ["pnputil.exe"] = "pnputil.exe",
            ["ipconfig.exe"] = "ipconfig.exe",
            ["bcdedit.exe"] = "bcdedit.exe",
            ["wevtutil.exe"] = "wevtutil.exe",
            ["taskkill.exe"] = "taskkill.exe",
            ["cmd.exe"] = "cmd.exe",
            ["dism.exe"] = "dism.exe",
            ["sfc.exe"] = "sfc.exe",
            ["chkdsk.exe"] = "chkdsk.exe",
            ["cscript.exe"] = "cscript.exe",
            ["msiexec.exe"] = "msiexec.exe",
            ["powershell.exe"] = Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"),
        };

    /// <summary>Herramientas que viven directamente en %SystemRoot%.</summary>
    private static readonly IReadOnlyDictionary<string, string> WindowsTools =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["explorer.exe"] = "explorer.exe",
        };

    /// <summary>Las tres invocaciones permitidas por nombre fuera de System32/Windows.</summary>
    private static readonly string[] InstalledTools =
        [NvidiaSmi, Smartctl, Winget];

    // La carpeta de paquete empotra la arquitectura de construcción, así que el patrón las admite
    // todas y el número de versión debe ser de verdad: no se elige el ejecutable por su nombre.
    private static readonly Regex AppInstallerFolder = new(
        @"^Microsoft\.DesktopAppInstaller_(?<ver>\d+(?:\.\d+){1,3})_(?:x64|arm64|x86)__8wekyb3d8bbwe$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly ISystemToolEnvironment _environment;

    public SystemToolResolver(ISystemToolEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    /// <summary>
    /// True si el comando cumple por forma lo que el lanzador acepta: una ruta absoluta de una
    /// unidad local, o el nombre de una de las herramientas de la lista de confianza.
    /// </summary>
    public static bool IsAllowedInvocation(string fileName)
    {
        // This is a shape check only and does not look at the disk, so an allowed installed-tool
        // name can still fail to resolve.
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        // Names are normalized before lookup, so "reg" and "REG.EXE" both match reg.exe.
        return IsLocalDriveQualified(fileName)
            || (!HasPathSyntax(fileName) && IsKnownTool(Normalize(fileName)));
    }

    // Solo unidad: C:\... o C:/... IsPathFullyQualified por sí sola da por buenas rutas de red
    // y de dispositivo.
    private static bool IsLocalDriveQualified(string path) =>
        path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
        && (path[2] == '\\' || path[2] == '/')
        && Path.IsPathFullyQualified(path);

    /// <summary>
    /// Covers every mix of slash and backslash that Windows treats as a UNC or device prefix.
    /// </summary>
    private static bool IsUncOrDevicePath(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) ||
        path.StartsWith(@"\/", StringComparison.Ordinal) || path.StartsWith(@"/\", StringComparison.Ordinal);

    public ToolResolution Resolve(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return NotAllowed(fileName ?? string.Empty);

        // Trimming happens before every check, so surrounding spaces cannot slip past the prefix
        // tests.
        var trimmed = fileName.Trim();

        // Rutas UNC y de dispositivo (\\servidor\..., \\?\UNC\...) son absolutas por la sintaxis,
        // pero no son de una unidad local, así que se niegan con un mensaje propio en vez del
        // de rutas relativas.
        if (IsUncOrDevicePath(trimmed))
            return ToolResolution.Refused($"'{trimmed}' es una ruta de red o de dispositivo; JaldeZo solo ejecuta rutas absolutas de una unidad local.");

        // Accepted as given, without checking whether the file exists.
        if (IsLocalDriveQualified(trimmed))
            return ToolResolution.Ok(trimmed);

        // Anything that still carries a separator or a colon is a relative or odd path and is
        // refused.
        if (HasPathSyntax(trimmed))
            return ToolResolution.Refused($"'{trimmed}' no es una ruta absoluta; JaldeZo no ejecuta rutas relativas.");

        return ResolveBareName(Normalize(trimmed));
    }

    private ToolResolution ResolveBareName(string name)
    {
        // System and Windows tools resolve without checking that the file exists; only the
        // installed tools are probed.
        if (System32Tools.TryGetValue(name, out var relativePath))
            return ToolResolution.Ok(Path.Combine(_environment.SystemDirectory, relativePath));

        if (WindowsTools.TryGetValue(name, out var fileName))
            return ToolResolution.Ok(Path.Combine(_environment.WindowsDirectory, fileName));

        // Installed tools are probed in the listed order and the first file found wins.
        return name switch
        {
            NvidiaSmi => FirstExisting(name, "no se encontró nvidia-smi del controlador NVIDIA (System32 o NVSMI).",
                Path.Combine(_environment.SystemDirectory, NvidiaSmi),
                Path.Combine(_environment.ProgramFiles, "NVIDIA Corporation", "NVSMI", NvidiaSmi)),
            Smartctl => FirstExisting(name, "no se encontró smartctl instalado por smartmontools en Program Files.",
                Path.Combine(_environment.ProgramFiles, "smartmontools", "bin", Smartctl)),
            Winget => ResolveWinget(),
            _ => NotAllowed(name),
        };
    }

    /// <summary>
    /// winget solo desde la instalación del sistema en Program Files\WindowsApps, la versión más
    /// reciente que exista de verdad. No se usa el alias de usuario de %LOCALAPPDATA%, que
    /// cualquier proceso sin privilegios puede sustituir.
    /// </summary>
    private ToolResolution ResolveWinget()
    {
        // The trailing separator makes the prefix check match whole folders, so a sibling like
        // WindowsAppsX cannot pass.
        var root = EnsureTrailingSeparator(Path.GetFullPath(Path.Combine(_environment.ProgramFiles, "WindowsApps")));

        var winget = _environment.GetAppInstallerPackageDirectories()
            // Normalizado sin la barra final para que GetFileName dé el nombre de la carpeta del paquete.
            .Select(dir => Path.GetFullPath(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            // Confinado a Program Files\WindowsApps: GetFullPath resuelve el .. que pudiera venir en
            // un Path alterado y el prefijo niega todo lo que caiga fuera de la carpeta real.
            .Where(dir => dir.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            .Select(dir => (Directory: dir, Version: AppInstallerVersion(Path.GetFileName(dir))))
            .Where(x => x.Version is not null)
            .OrderByDescending(x => x.Version)
            .Select(x => Path.Combine(x.Directory, Winget))
            .FirstOrDefault(_environment.FileExists);

        return winget is null
            ? ToolResolution.Refused("No se encontró winget instalado en Program Files\\WindowsApps; no se usa el alias de usuario de %LOCALAPPDATA% porque cualquier proceso sin privilegios puede sustituirlo.")
            : ToolResolution.Ok(winget);
    }

    private static Version? AppInstallerVersion(string folderName)
    {
        var m = AppInstallerFolder.Match(folderName);
        // Folders that do not match the pattern, or carry an unparsable version, return null and
        // are dropped.
        return m.Success && Version.TryParse(m.Groups["ver"].Value, out var v) ? v : null;
    }

    private ToolResolution FirstExisting(string name, string missingMessage, params string[] candidates)
    {
        var found = candidates.FirstOrDefault(_environment.FileExists);
        return found is not null ? ToolResolution.Ok(found) : ToolResolution.Refused($"'{name}': {missingMessage}");
    }

    private static bool IsKnownTool(string normalizedName) =>
        System32Tools.ContainsKey(normalizedName) || WindowsTools.ContainsKey(normalizedName) ||
        InstalledTools.Contains(normalizedName, StringComparer.OrdinalIgnoreCase);

    // Cualquier separador de carpeta o de unidad indica una ruta, no un nombre de herramienta.
    private static bool HasPathSyntax(string fileName) => fileName.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar]) >= 0;

    private static string Normalize(string name)
    {
        var normalized = name.Trim();
        // An existing extension is kept, so "foo.bat" stays as is and only matches if listed.
        if (!Path.HasExtension(normalized))
            normalized = $"{normalized}.exe";
        // Lowercasing makes the name match the lowercase constants in the switch, which compares
        // exactly.
        return normalized.ToLowerInvariant();
    }

    private static string EnsureTrailingSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : $"{path}{Path.DirectorySeparatorChar}";

    private static ToolResolution NotAllowed(string name) =>
        ToolResolution.Refused($"La ejecución de '{name}' no está permitida: JaldeZo solo lanza rutas absolutas o herramientas del sistema de su lista de confianza.");
}
