using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace JaldeZo.Infrastructure;

/// <summary>Resuelve las herramientas del sistema contra el Windows real y su registro.</summary>
public sealed class WindowsSystemToolEnvironment : ISystemToolEnvironment
{
    /// <summary>
    /// Repositorio de paquetes de aplicaciones de Windows, donde se registra la carpeta de
    /// instalación de App Installer.
    /// </summary>
    internal const string PackageRepositoryKey =
        @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Packages";

    private const string AppInstallerPrefix = "Microsoft.DesktopAppInstaller_";

    public string SystemDirectory
    {
        get
        {
            // Un proceso de 32 bits en Windows de 64 bits ve System32 redirigido a SysWOW64.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                return Path.Combine(WindowsDirectory, "Sysnative");
            return Environment.SystemDirectory;
        }
    }

    public string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public bool FileExists(string path) => File.Exists(path);

    public IReadOnlyList<string> GetAppInstallerPackageDirectories()
    {
        // Returning empty leaves winget unresolved on other platforms instead of throwing.
        if (!OperatingSystem.IsWindows())
            return [];

        try
        {
            using var packages = Registry.LocalMachine.OpenSubKey(PackageRepositoryKey);
            return packages is null ? [] : ReadAppInstallerPaths(packages);
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException)
        {
            // Sin acceso al repositorio, winget queda sin resolver con un mensaje propio.
            Trace.TraceWarning($"JaldeZo: no se pudo leer el repositorio de paquetes para localizar winget: {ex.Message}");
            return [];
        }
    }

    private static List<string> ReadAppInstallerPaths(RegistryKey packages)
    {
        var paths = new List<string>();
        if (!OperatingSystem.IsWindows())
            return paths;

        foreach (var subKeyName in packages.GetSubKeyNames())
        {
            // Only App Installer packages, of any version and architecture, are read; other
            // packages are skipped.
            if (!subKeyName.StartsWith(AppInstallerPrefix, StringComparison.OrdinalIgnoreCase))
                continue;

            using var subKey = packages.OpenSubKey(subKeyName);
            // Entries with a missing or blank Path are skipped. The resolver later confines and
            // version-checks what is returned.
            if (subKey?.GetValue("Path") is string path && !string.IsNullOrWhiteSpace(path))
                paths.Add(path);
        }
        return paths;
    }
}
