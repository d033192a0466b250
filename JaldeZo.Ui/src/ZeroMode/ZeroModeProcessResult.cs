namespace JaldeZo.Ui.ZeroMode;

/// <summary>The outcome for one classified process, exposed to the UI for the results view.</summary>
/// <param name="Process">The classified process this result is about.</param>
/// <param name="Outcome">How the program ended.</param>
/// <param name="Reason">A short, human-readable explanation of the outcome.</param>
public sealed record ZeroModeProcessResult(ClassifiedProcess Process, ZeroModeOutcome Outcome, string Reason);
