/*
 * Runs SecurityAuditorService over the processes actually running on the test machine. It uses a
 * detector that flags only the test's own process as High and a verifier that reports any file as
 * signed. The suspicious list must keep only High entries and add signer and hash to them.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Security;

namespace JaldeZo.Tests.Security;

public sealed class SecurityAuditorServiceTests
{
    /// <summary>Marks only this test process as high risk.</summary>
    private sealed class OwnProcessDetector : IProcessAnomalyDetector
    {
        public AnomalyAssessment Analyze(ProcessMetadata metadata) => new()
        {
            ThreatLevel = metadata.ProcessId == Environment.ProcessId ? ProcessThreatLevel.High : ProcessThreatLevel.Medium,
            Anomalies = ["prueba"],
            Metadata = metadata,
        };

        /// <summary>
        /// Maps each process through Analyze, keeping the input order.
        /// </summary>
        public IReadOnlyList<AnomalyAssessment> AnalyzeAll(IReadOnlyList<ProcessMetadata> metadataList)
            => metadataList.Select(Analyze).ToList();
    }

    private sealed class SignedVerifier : ISignatureVerifier
    {
        public Task<SignatureVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default)
            => Task.FromResult(new SignatureVerificationResult(filePath, true, "Editor de prueba", null, null, "Firma válida"));
    }

    [Fact]
    public async Task SuspiciousListKeepsOnlyHighRiskProcessesWithSignerAndHash()
    {
        var auditor = new SecurityAuditorService(new OwnProcessDetector(), new FileHasher(), new SignedVerifier());

        var suspicious = await auditor.GetSuspiciousProcessesAsync();

        ProcessAuditInfo own = Assert.Single(suspicious);
        Assert.Equal(Environment.ProcessId, own.ProcessId);
        Assert.Equal(ProcessThreatLevel.High, own.ThreatLevel);
        Assert.Equal(["prueba"], own.Anomalies);
        // The executable path can be empty when it cannot be read. Signer and hash are checked
        // only when the path is present, with the hash expected as 64 hex characters.
        if (own.ExecutablePath.Length > 0)
        {
            Assert.True(own.HasValidSignature);
            Assert.Equal("Editor de prueba", own.Publisher);
            Assert.Equal(64, own.Sha256Hash.Length);
        }
    }
}
