namespace JaldeZo.Ui.ZeroMode;

/// <summary>A progress update from a zero-mode run, for the progress view.</summary>
/// <param name="Done">How many programs have been handled so far.</param>
/// <param name="Total">How many programs were classified at the start.</param>
/// <param name="Message">A short message describing the current step.</param>
public sealed record ZeroModeProgress(int Done, int Total, string Message);
