namespace JaldeZo.Core.Models;

/// <summary>
/// Indicates where the application was discovered on the system.
/// </summary>
public enum AppSource
{
    /// <summary>
    /// Found in HKEY_LOCAL_MACHINE Uninstall registry keys.
    /// </summary>
    RegistryHklm = 0,

    /// <summary>
    /// Found in HKEY_CURRENT_USER Uninstall registry keys.
    /// </summary>
    RegistryHkcu = 1,

    /// <summary>
    /// Found via Get-AppxPackage (Microsoft Store / UWP app).
    /// </summary>
    AppxPackage = 2,

    /// <summary>
    /// Found via winget list.
    /// </summary>
    Winget = 3,

    /// <summary>
    /// Found via scoop list.
    /// </summary>
    Scoop = 4,

    /// <summary>
    /// Found via choco list.
    /// </summary>
    Chocolatey = 5,

    /// <summary>
    /// Microsoft Store installed app (non-UWP, e.g. Registry-based MSIX).
    /// </summary>
    StoreApp = 6,
    AppX = AppxPackage,
    RegistryHKLM = RegistryHklm,
    RegistryHKCU = RegistryHkcu,
}
