namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Result of parsing the diagnostic-probe command line: the resulting options plus, when the arguments are
/// unusable, the human-readable error message (which already includes the usage text).
/// </summary>
public sealed record ProbeParseResult(ProbeOptions? Options, string? Error);
