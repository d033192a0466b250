namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// How a Steam uninstall ended and the message to show for it.
/// </summary>
public sealed record SteamUninstallResult(SteamUninstallOutcome Outcome, string Message);
