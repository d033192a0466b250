using System.IO;
using System.Text.RegularExpressions;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Nombre corriente de un programa a partir de la ruta de su exe (solo cadenas, sin E/S).
/// Carpetas como `bin`, `app` o `2.5.6` no son el nombre del programa; la carpeta de
/// INSTALACIÓN suele serlo.
/// </summary>
public static class ZeroModeAppNames
{
    /// <summary>Carpetas genéricas: dentro de una instalación nunca son el nombre del programa.</summary>
    private static readonly string[] Generic =
    [
        "bin", "bin64", "app", "application", "apps", "x64", "x86", "win64", "win32", "win-x64",
        "release", "debug", "current", "latest", "program", "programs", "resources", "runtime",
        "cef", "webview", "services", "common files"
    ];

    /// <summary>Carpetas raíz de Windows: al llegar a una sin encontrar un nombre, se usa el del exe.</summary>
    private static readonly string[] RootMarkers =
    [
        "program files", "program files (x86)", "windowsapps", "appdata", "users", "windows", "programdata"
    ];

    /// <summary>
    /// Matches "2.5.6", "v1", "app-1.2.3"; anything starting with a digit counts as a version.
    /// </summary>
    private static readonly Regex VersionLike = new(
        @"^(app-|v)?\d[\w.-]*$|^app-[\d.]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Nombres de ejecutable que no dicen qué programa es: se usa la carpeta.</summary>
    private static readonly string[] GenericExeLabels =
        ["app", "main", "launcher", "start", "run", "client", "electron", "host", "service"];
    private static readonly string[] NotAppFolders = ["local", "roaming", "locallow", "temp", "downloads", "desktop", "documents", "common files"];

    /// <summary>
    /// Nombre de la instalación de donde sale el proceso: la carpeta más cercana al exe que no es
    /// genérica ni una versión. En `WindowsApps`, el paquete hasta su primer `_`.
    /// <c>%LocalAppData%\Iton Browser\App.exe</c> → <c>Iton Browser</c>;
    /// <c>Discord.exe</c> en la raíz (sin carpeta propia) → <c>Discord</c>.
    /// </summary>
    public static string For(string exePath)
    {
        string path = (exePath ?? string.Empty).Trim();
        if (path.Length == 0)
        {
            return string.Empty;
        }

        string[] parts = path.Replace('/', '\\')
                             .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        string exe = Path.GetFileNameWithoutExtension(parts[^1]);
        // Stops at index 1 so the drive or first segment is never used as a name.
        for (int i = parts.Length - 2; i >= 1; i--)
        {
            string leaf = parts[i];
            if (Array.FindIndex(RootMarkers,
                              x => x.Equals(leaf, StringComparison.OrdinalIgnoreCase)) >= 0 || leaf.EndsWith(':'))
            {
                break;
            }

            if (Array.FindIndex(Generic, x => x.Equals(leaf, StringComparison.OrdinalIgnoreCase)) < 0 && !VersionLike.IsMatch(leaf))
            {
                int underscore = leaf.IndexOf('_');
                // The text before "_" is taken only inside WindowsApps; elsewhere a folder like
                // "my_tool" is kept whole.
                if (underscore <= 0
                    || Array.FindIndex(parts, x => x.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    return leaf;
                }

                return leaf[..underscore];
            }
        }

        // With no usable folder, the exe name without extension is used.
        return exe;
    }

    /// <summary>
    /// Nombre del ejecutable sin `.exe`.
    /// </summary>
    public static string ExeLabel(string exeName)
    {
        string name = (exeName ?? string.Empty).Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    /// <summary>Nombre para MOSTRAR: el del exe, o la carpeta si el exe no dice nada de suyo.</summary>
    public static string Display(string exePath, string exeName)
    {
        // Falls back to the file name in the path when no process name is given.
        string exe = ExeLabel(string.IsNullOrWhiteSpace(exeName) ? Path.GetFileName(exePath ?? string.Empty) : exeName);
        if (exe.Length == 0 || Array.FindIndex(GenericExeLabels, x => x.Equals(exe, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            string folder = For(exePath);
            // An empty folder result keeps the exe label rather than showing nothing.
            exe = folder.Length > 0 ? folder : exe;
        }

        // Un nombre todo en minúsculas se muestra con la inicial en mayúscula.
        return exe.Length > 0 && exe == exe.ToLowerInvariant()
            ? char.ToUpperInvariant(exe[0]) + exe[1..]
            : exe;
    }

    /// <summary>
    /// Clave de la instalación de la app. En `WindowsApps`, la familia del paquete (nombre y editor,
    /// sin versión). Si no, el ámbito base (Program Files, AppData o ProgramData) y el nombre de la
    /// instalación. <c>null</c> fuera de esos ámbitos o si el nombre es una carpeta que no es de un
    /// programa (<c>Local</c>, <c>Temp</c>, Escritorio…): agrupar por ahí mezclaría ajenos.
    /// </summary>
    public static string? FolderKey(string exePath)
    {
        string path = (exePath ?? string.Empty).Trim().Replace('/', '\\');
        string[] parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        int packaged = Array.FindIndex(
            parts, x => x.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
        // Requires a file below the package folder, so a path that ends at the package is not
        // given a key.
        if (packaged >= 0 && parts.Length > packaged + 2)
        {
            string[] packageParts = parts[packaged + 1].Split('_');
            string packageFamily = packageParts.Length >= 3
                ? packageParts[0] + "_" + packageParts[^1]
                : parts[packaged + 1];
            return "wa:" + packageFamily.ToLowerInvariant();
        }

        // Program Files is matched by prefix, so "Program Files (x86)" gives the same "pf" scope.
        string? scope = parts.Any(x => x.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)) ? "pf"
                        : parts.Any(x => x.Equals("AppData", StringComparison.OrdinalIgnoreCase)) ? "ad"
                        : parts.Any(x => x.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)) ? "pd"
                        : null;
        string leaf = For(path);
        bool nameless = leaf.Length == 0 || Array.FindIndex(NotAppFolders,
                                                          x => x.Equals(leaf, StringComparison.OrdinalIgnoreCase)) >= 0;
        // A null key means the process takes no part in folder grouping.
        return scope is null || nameless ? null : scope + ":" + leaf.ToLowerInvariant();
    }
}
