/*
 * Runs ProcessAnomalyDetector.Analyze on hand-built ProcessMetadata. Each test checks the threat
 * level and anomaly count produced by a combination of name, path, signature, network use, command
 * line and window title.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Security;

namespace JaldeZo.Tests.Security;

public sealed class ProcessAnomalyDetectorTests
{
    private readonly ProcessAnomalyDetector _detector = new();

    /// <summary>
    /// Sets only the fields the detector reads, with the process id fixed at 1234.
    /// </summary>
    private static ProcessMetadata Process(string name, string path, bool signed, bool network = false,
        string? commandLine = null, string? window = null) => new()
    {
        ProcessId = 1234,
        ProcessName = name,
        ExecutablePath = path,
        HasValidSignature = signed,
        HasNetworkConnections = network,
        CommandLine = commandLine,
        MainWindowTitle = window,
    };

    [Fact]
    public void SignedSystemProcessInSystem32IsSafe()
    {
        var result = _detector.Analyze(Process("svchost", @"C:\Windows\System32\svchost.exe", signed: true));

        Assert.Equal(ProcessThreatLevel.Safe, result.ThreatLevel);
        Assert.Empty(result.Anomalies);
    }

    [Fact]
    public void UnsignedSystemNameInTempIsMalicious()
    {
        // A system process name, an unsigned file and a Temp location give three anomalies, one of
        // them naming the location outside System32, and together they reach Malicious.
        var result = _detector.Analyze(Process("svchost", @"C:\Users\Ana\AppData\Local\Temp\svchost.exe", signed: false));

        Assert.Equal(ProcessThreatLevel.Malicious, result.ThreatLevel);
        Assert.Equal(3, result.Anomalies.Count);
        Assert.Contains(result.Anomalies, a => a.Contains("fuera de System32"));
    }

    [Fact]
    public void EncodedPowerShellIsHighButOtherOptionsAreNot()
    {
        const string path = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";

        // -enc with an encoded argument raises a signed PowerShell in System32 to High, while
        // -ExecutionPolicy Bypass leaves it at the same level as the signed svchost case.
        var encoded = _detector.Analyze(Process("powershell", path, signed: true, commandLine: "powershell.exe -NoP -enc SQBFAFgA"));
        var policy = _detector.Analyze(Process("powershell", path, signed: true, commandLine: "powershell.exe -ExecutionPolicy Bypass -File a.ps1"));

        Assert.Equal(ProcessThreatLevel.High, encoded.ThreatLevel);
        Assert.Equal(ProcessThreatLevel.Safe, policy.ThreatLevel);
    }

    [Fact]
    public void UnsignedBackgroundProcessWithNetworkIsMediumAndWindowClearsIt()
    {
        const string path = @"C:\Program Files\Tool\tool.exe";

        // An unsigned, networked process with no window is Medium; giving it a window title drops
        // it to Low.
        var hidden = _detector.Analyze(Process("tool", path, signed: false, network: true));
        var visible = _detector.Analyze(Process("tool", path, signed: false, network: true, window: "Tool"));

        Assert.Equal(ProcessThreatLevel.Medium, hidden.ThreatLevel);
        Assert.Equal(ProcessThreatLevel.Low, visible.ThreatLevel);
    }

    [Fact]
    public void InaccessiblePathIsOnlyLow()
    {
        // An empty path counts as unreadable and yields a single anomaly at Low, even for a system
        // process name.
        var result = _detector.Analyze(Process("csrss", string.Empty, signed: false));

        Assert.Equal(ProcessThreatLevel.Low, result.ThreatLevel);
        Assert.Single(result.Anomalies);
    }
}
