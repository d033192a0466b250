namespace JaldeZo.Services.Hardware.Diagnostics;

// Input records for comparing host report rates, per run and per second.

public sealed record HostRunSummary(
    double SustainedHz,
    double PeakHz,
    long Reports);

/// <summary>
/// One entry per second of a run; ReferenceReports is null where that second has no reference
/// count.
/// </summary>
public sealed record HostSecond(
    int Second,
    long WindowReports,
    double Foreground,
    double Inside,
    long? ReferenceReports);

/// <summary>
/// Either host may be missing (no CSV, too few rows); the rules then skip what needs it.
/// </summary>
public sealed record HostComparisonInput(
    HostRunSummary? Window,
    HostRunSummary? Message,
    double ForegroundFraction,
    IReadOnlyList<HostSecond> Seconds);
