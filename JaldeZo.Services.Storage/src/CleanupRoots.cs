/*
 * Maps each cleanup category to the root folders whose contents may be deleted, taking each path
 * from its override when one is given and otherwise from a Windows special folder or environment
 * variable. ForFlags expands a combined flag value into the roots of each category it contains,
 * and the safety validator uses those roots as the allowed set that candidate paths must lie
 * under.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Mapeo de categoría → rutas raíz que pueden borrarse (paths seguros).
/// Cada ruta se puede sobreescribir mediante <see cref="CleanupPathOverrides"/>.
/// </summary>
internal static class CleanupRoots
{
    public static IReadOnlyList<string> GetRootsForCategory(CleanupCategory category, CleanupPathOverrides? overrides)
    {
        // Resolved once per call because several categories build their default paths on the
        // Windows folder.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Crash yields two roots, any value without a case yields an empty list, and Temporary
        // tries the TEMP variable before falling back to Path.GetTempPath().
        return category switch
        {
            CleanupCategory.Temporary => [overrides?.UserTempPath ?? Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath()],
            CleanupCategory.System => [overrides?.SystemTempPath ?? Path.Combine(windows, "Temp")],
            CleanupCategory.WindowsUpdate => [overrides?.WindowsUpdateDownloadPath ?? Path.Combine(windows, "SoftwareDistribution", "Download")],
            CleanupCategory.Crash => [
                overrides?.WerPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER"),
                overrides?.CrashDumpsPath ?? Path.Combine(windows, "Minidump")],
            CleanupCategory.Thumbnails => [overrides?.ThumbnailCachePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer")],
            CleanupCategory.Downloads => [overrides?.DownloadsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")],
            CleanupCategory.Logs => [overrides?.WindowsLogsPath ?? Path.Combine(windows, "Logs")],
            _ => Array.Empty<string>()
        };
    }

    public static IReadOnlyList<string> ForFlags(CleanupCategory flags, CleanupPathOverrides? overrides)
    {
        var roots = new List<string>();
        foreach (var category in Enum.GetValues<CleanupCategory>())
        {
            // None and AllSafe add no roots of their own; without this skip they would reach the
            // empty default case anyway.
            if (category is CleanupCategory.None or CleanupCategory.AllSafe)
            {
                continue;
            }

            // A category matches only when all its bits are set in flags; for example Temporary |
            // Logs yields the Temporary root and then the Logs root, in enum value order.
            if ((flags & category) == category)
            {
                roots.AddRange(GetRootsForCategory(category, overrides));
            }
        }

        return roots;
    }
}
