/*
 * Defines the result record for native memory calls and a filter that decides whether a process
 * counts as a game for CPU affinity. Names are compared case-insensitively after a trailing .exe
 * is removed. The block list of system processes and browsers always wins; otherwise the name must
 * appear in the settings' game list.
 */
namespace JaldeZo.Services.Optimizer;

/// <summary>Result of a native memory operation with explicit error capture.</summary>
public sealed record NativeOperationResult(bool Success, string? Error = null);

/// <summary>Filters which processes are eligible for CPU affinity (games only).</summary>
internal static class LassoGameFilter
{
    /// <summary>
    /// Entries are bare names without .exe because lookups use normalised names.
    /// </summary>
    private static readonly HashSet<string> NeverAffinity = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "system", "idle", "registry",
        "csrss", "smss", "wininit", "winlogon", "services",
        "lsass", "svchost", "taskmgr", "searchhost",
        "shellexperiencehost", "startmenuexperiencehost",
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore", "arc"
    };

    public static bool IsGame(string processName, Core.Models.ProcessLassoSettings settings)
    {
        string name = Normalize(processName);
        if (NeverAffinity.Contains(name))
            return false;

        return settings.GameProcessNames.Any(g => Normalize(g).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string name)
    {
        string trimmed = name.Trim();
        // Removes one trailing .exe after trimming, so " Game.EXE " becomes "Game".
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return trimmed[..^4];
        return trimmed;
    }
}
