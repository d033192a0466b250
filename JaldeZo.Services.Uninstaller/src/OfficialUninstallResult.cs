/*
 * Outcome of an official uninstall run; the exit code defaults to 0 and the timeout flag to false.
 */
namespace JaldeZo.Services.Uninstaller;

public sealed record OfficialUninstallResult(
    bool Succeeded,
    string? Message,
    int ExitCode = 0,
    bool TimedOut = false);
