/*
 * Result of checking a process: its threat level, the anomaly descriptions found, and the process
 * metadata.
 */
using System.Collections.Generic;

namespace JaldeZo.Core.Models;

public record AnomalyAssessment
{
    public required ProcessThreatLevel ThreatLevel { get; init; }
    public required IReadOnlyList<string> Anomalies { get; init; }
    public required ProcessMetadata Metadata { get; init; }
}
