/*
 * Immutable outcome of one repair operation: name, status and summary are required, while
 * counters, affected files, log path and timing fall back to zero, empty or null.
 */
using System;
using System.Collections.Generic;

namespace JaldeZo.Core.Models;

public record RepairOperationResult
{
    public required string OperationName { get; init; }
    public required RepairStatus Status { get; init; }
    public required string Summary { get; init; }
    public int FilesScanned { get; init; } = 0;
    public int FilesRepaired { get; init; } = 0;
    public bool FilesRepairedUnknown { get; init; } = false;
    public int FilesCorrupt { get; init; } = 0;
    public IReadOnlyList<string> AffectedFiles { get; init; } = new List<string>();
    public string? LogFilePath { get; init; } = null;
    public TimeSpan Duration { get; init; } = TimeSpan.Zero;
    /// <summary>
    /// Defaults to the UTC time the record is built, so a with-copy keeps that original timestamp.
    /// </summary>
    public DateTime CompletedAt { get; init; } = DateTime.UtcNow;
}
