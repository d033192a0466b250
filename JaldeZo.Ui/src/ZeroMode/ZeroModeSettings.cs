namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// What zero mode remembers between sessions.
/// <para>
/// Listing a program here changes nothing on the computer: it only changes how it is
/// pre-marked for the next review. Only the program's identity is stored.
/// </para>
/// </summary>
/// <param name="ProtectionOverrides">Program key → true for "keep open".</param>
/// <param name="ReopenPaths">Paths of user programs reopened last time, so the next reopen is easier.</param>
/// <param name="WaitSeconds">How long to wait for programs to close.</param>
public sealed record ZeroModeSettings(
    IReadOnlyDictionary<string, bool> ProtectionOverrides,
    IReadOnlyList<string> ReopenPaths,
    int WaitSeconds)
{
    /// <summary>
    /// Used by Empty and so applies whenever no settings have been saved.
    /// </summary>
    public const int DefaultWaitSeconds = 10;

    /// <summary>
    /// One shared instance; its collections are empty and read through read-only interfaces.
    /// </summary>
    public static ZeroModeSettings Empty { get; } = new(
        new Dictionary<string, bool>(), Array.Empty<string>(), DefaultWaitSeconds);
}
