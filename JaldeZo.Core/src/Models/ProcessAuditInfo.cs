using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Details of process security and executable hash audit.
    /// </summary>
    /// <param name="ProcessId">Target process PID.</param>
    /// <param name="ProcessName">Target executable name (without .exe extension).</param>
    /// <param name="ExecutablePath">File path on disk to the process executable.</param>
    /// <param name="CommandLine">Full command line executed.</param>
    /// <param name="Publisher">Digital publisher signature extracted from Authenticode certificate.</param>
    /// <param name="HasValidSignature">Whether the executable possesses a valid digital chain of trust.</param>
    /// <param name="CertificateSubject">X.509 certificate distinguished name subject.</param>
    /// <param name="Sha256Hash">Computed SHA-256 file hash.</param>
    /// <param name="ThreatLevel">Evaluated security threat level status.</param>
    /// <param name="Anomalies">List of detected suspicious behaviors or path anomalies.</param>
    public record ProcessAuditInfo
    {
        /// <summary>
        /// Required members must be set in every object initializer, so the compiler rejects any
        /// audit record built without PID, name, path, signature flag, hash, threat level and
        /// anomaly list.
        /// </summary>
        public required int ProcessId { get; init; }
        public required string ProcessName { get; init; }
        public required string ExecutablePath { get; init; }
        /// <summary>
        /// Optional strings such as this default to null when not supplied, so consumers must
        /// handle a missing command line, publisher or certificate subject.
        /// </summary>
        public string? CommandLine { get; init; }
        public string? Publisher { get; init; }
        public required bool HasValidSignature { get; init; }
        public string? CertificateSubject { get; init; }
        public required string Sha256Hash { get; init; }
        public required ProcessThreatLevel ThreatLevel { get; init; }
        /// <summary>
        /// Required, so an audit with nothing suspicious should pass an empty list rather than
        /// leave it unset.
        /// </summary>
        public required IReadOnlyList<string> Anomalies { get; init; }
        public long WorkingSetBytes { get; init; }
        public double CpuPercent { get; init; }
        /// <summary>
        /// Not required and has no default, so it stays null unless the auditor fills it in.
        /// </summary>
        public IReadOnlyList<NetworkConnectionInfo> NetworkConnections { get; init; }
        public DateTime StartTime { get; init; }

        /// <summary>
        /// Any ThreatLevel value outside the five named members, including an undefined cast
        /// integer, falls through to the "Desconocido" label.
        /// </summary>
        public string ThreatLevelFormatted => ThreatLevel switch
        {
            ProcessThreatLevel.Safe => "Seguro (Legítimo)",
            ProcessThreatLevel.Low => "Bajo (Inofensivo)",
            ProcessThreatLevel.Medium => "Medio (Precaución)",
            ProcessThreatLevel.High => "Alto (Sospechoso)",
            ProcessThreatLevel.Malicious => "¡Peligro! (Malicioso)",
            _ => "Desconocido"
        };
    }
}
