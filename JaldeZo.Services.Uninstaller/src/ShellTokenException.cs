namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Internal failure of the unelevated process launch — stays behind
/// <see cref="ShellTokenProcessLauncher"/>'s seam, which converts it into a refused run.
/// </summary>
internal sealed class ShellTokenException : Exception
{
    /// <summary>
    /// Only the message is kept; the launcher reports it as a refused run.
    /// </summary>
    public ShellTokenException(string message) : base(message) { }
}
