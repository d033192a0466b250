/*
 * Contract for auditing processes: all running processes, one by id, or a suspicious subset, each
 * as ProcessAuditInfo. It also verifies signatures and hashes files by path.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ISecurityAuditorService
{
    Task<IReadOnlyList<ProcessAuditInfo>> AuditRunningProcessesAsync(CancellationToken cancellationToken = default);
    Task<ProcessAuditInfo> AuditProcessAsync(int processId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProcessAuditInfo>> GetSuspiciousProcessesAsync(CancellationToken cancellationToken = default);
    Task<SignatureVerificationResult> VerifySignatureAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The hash comes back as a string.
    /// </summary>
    Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken = default);
}
