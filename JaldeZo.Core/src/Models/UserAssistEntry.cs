namespace JaldeZo.Core.Models;

/// <summary>
/// One decoded UserAssist value: the program path and how often and when it was run.
/// </summary>
public sealed record UserAssistEntry
{
    public string ValueName { get; init; } = string.Empty;

    public string DecodedPath { get; init; } = string.Empty;

    public int ExecutionCount { get; init; }

    public DateTime? LastExecutionTime { get; init; }
}
