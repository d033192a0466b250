/*
 * Three outcomes, numbered 0 to 2: completed, cancelled by the user, or timed out.
 */
namespace JaldeZo.Services.Uninstaller;

public enum SteamUninstallOutcome
{
    Completed = 0,
    CancelledByUser = 1,
    TimedOut = 2
}
