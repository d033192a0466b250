namespace JaldeZo.Core.Models;

/// <summary>
/// Category of files targeted for cleanup.
/// This is a Flags enum to allow composite bitwise targeting.
/// </summary>
[Flags]
public enum CleanupCategory
{
    /// <summary>
    /// Each category is its own power of two so values can be combined; All is their OR, 127.
    /// </summary>
    None = 0,
    UserTemp = 1,
    SystemTemp = 2,
    WindowsUpdate = 4,
    CrashDumps = 8,
    ThumbnailCache = 16,
    OldDownloads = 32,
    WindowsLogs = 64,
    /// <summary>
    /// Add any new bit here as well, or All will not include it.
    /// </summary>
    All = UserTemp | SystemTemp | WindowsUpdate | CrashDumps | ThumbnailCache | OldDownloads | WindowsLogs,
    UserTemporary = UserTemp,
    Temporary = UserTemp,
    SystemTemporary = SystemTemp,
    System = SystemTemp,
    WindowsUpdateCache = WindowsUpdate,
    Crash = CrashDumps,
    Thumbnails = ThumbnailCache,
    Downloads = OldDownloads,
    Logs = WindowsLogs,
    AllSafe = All,
}
