using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Checks for, downloads and installs application updates.
/// </summary>
public interface IAutoUpdateService
{
    /// <summary>Reason of the last failed download or install; null when none failed.</summary>
    string? LastError { get; }

    /// <summary>Failures are reported in the result (HasError), not thrown.</summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Downloads the package of the last check and verifies it; returns the local path of the
    /// package. Throws when the download or its verification fails.
    /// </summary>
    Task<string> DownloadUpdatePayloadAsync(string downloadUrl, IProgress<UpdateDownloadProgress> progress, CancellationToken ct = default);

    /// <summary>
    /// Installs a downloaded package over the running program and starts the restart helper;
    /// false (with LastError) when nothing was installed.
    /// </summary>
    Task<bool> ApplyUpdateAsync(string payloadPath, string currentExecutablePath, CancellationToken ct = default);
}
