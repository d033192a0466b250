using System;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Domain-level result of a finished background process.
/// </summary>
public record ProcessRunResult
{
    public required int ExitCode { get; init; }
    public required string StandardOutput { get; init; }
    public required string StandardError { get; init; }
    public required TimeSpan Duration { get; init; }
    /// <summary>
    /// A timed-out run counts as failed even when ExitCode is 0.
    /// </summary>
    public bool TimedOut { get; init; }

    /// <summary>
    /// Exit code 0 AND not timed out.
    /// </summary>
    public bool IsSuccess => ExitCode == 0 && !TimedOut;
}
