using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

public sealed record DiagnosisFinding(DiagnosisCode Code, string Message);

/// <summary>
/// Everything a finding may correlate: the device that generates the motion (from
/// the certified Raw Input path), the expected polling, the mouse queue
/// configuration and — only when the user passed --dpi — the device's DPI.
/// </summary>
public sealed record DiagnosisInput(
    DevicePollingInfo Device,
    RawInputCaptureDiagnostics Capture,
    double? ExpectedHz,
    MouseQueueSettings Queue,
    double? Dpi = null,
    IReadOnlyList<DevicePollingInfo>? Peers = null);

/// <summary>
/// Findings keep the order they were built in; Headline depends on that order.
/// </summary>
public sealed record DiagnosisVerdict(IReadOnlyList<DiagnosisFinding> Findings)
{
    /// <summary>
    /// Has and Find match on code only; with duplicate codes, Find returns the first.
    /// </summary>
    public bool Has(DiagnosisCode code) => Findings.Any(f => f.Code == code);

    /// <summary>
    /// Headline: the most specific finding first, the clean verdict last. Order is
    /// fixed at construction time, so the headline is deterministic.
    /// </summary>
    public DiagnosisFinding? Headline => Findings.Count > 0 ? Findings[0] : null;

    public DiagnosisFinding? Find(DiagnosisCode code) => Findings.FirstOrDefault(f => f.Code == code);
}
