using System.IO;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Rutas canónicas de los sensores de diagnóstico. Todo va bajo
/// <c>%LOCALAPPDATA%\JaldeZo\diagnostico\</c>, salvo que la variable de entorno
/// <see cref="DirectoryVariable"/> traiga otra ruta, que entonces se usa tal cual.
/// </summary>
public static class DiagnosticsPaths
{
    /// <summary>Variable de entorno para redirigir el directorio en tests.</summary>
    public const string DirectoryVariable = "JALDEZO_DIAG_DIR";

    /// <summary>Prefijo de los informes de última voluntad: <c>ultima-voluntad-&lt;fecha&gt;.txt</c>.</summary>
    public const string ReportPrefix = "ultima-voluntad-";

    public static string DefaultDirectory()
    {
        // A non-blank override is used as it stands, with no validation or appended subfolders.
        string? overridden = Environment.GetEnvironmentVariable(DirectoryVariable);
        if (!string.IsNullOrWhiteSpace(overridden)) return overridden;

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JaldeZo",
            "diagnostico");
    }
}
