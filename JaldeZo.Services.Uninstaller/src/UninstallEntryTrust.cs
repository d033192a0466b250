using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Which uninstall entries count as MACHINE-WIDE: registry entries from the machine hive,
/// or with no recorded key. Entries from a user hive or from any other source do not.
/// </summary>
public static class UninstallEntryTrust
{
    /// <summary>
    /// Both the short and the long hive spelling are accepted, compared case-insensitively.
    /// </summary>
    private static readonly string[] MachineHives = ["HKLM\\", "HKEY_LOCAL_MACHINE\\"];

    public static bool IsMachineWide(InstalledApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Winget and Steam are host inventory sources, not registry hives.
        if (app.Source is not (AppSource.RegistryHklm or AppSource.RegistryHkcu)) return false;

        // A blank or missing key path counts as machine-wide.
        var key = app.RegistryKeyPath?.Trim();
        return string.IsNullOrEmpty(key)
            || Array.Exists(MachineHives, h => key.StartsWith(h, StringComparison.OrdinalIgnoreCase));
    }
}
