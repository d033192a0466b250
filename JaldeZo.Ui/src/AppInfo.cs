using System.Reflection;

namespace JaldeZo.Ui;

/// <summary>
/// Lee la versión del ensamblado empaquetado (tres cifras) para que la ventana no pinte un
/// literal desfasado. El título viene hecho de aquí para no duplicar la lectura.
/// </summary>
public static class AppInfo
{
    public static string Version { get; } = ReadVersion();

    public static string VersionText { get; } = $"v{Version}";

    public static string WindowTitle { get; } = $"JaldeZo {VersionText} — By Selleria";

    /// <summary>
    /// Takes the assembly version, not the informational version.
    /// </summary>
    private static string ReadVersion()
    {
        var version = typeof(AppInfo).Assembly.GetName().Version;
        // Without a version the text is "0.0.0", so VersionText becomes "v0.0.0".
        return version is not null ? version.ToString(3) : "0.0.0";
    }
}
