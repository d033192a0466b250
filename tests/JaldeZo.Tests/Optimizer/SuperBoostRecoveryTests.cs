using JaldeZo.Core.Models;
using JaldeZo.SafetyNet;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Tests.Optimizer;

public sealed class SuperBoostRecoveryTests : TempFolderTest
{
    private const string GameDvr = "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameDVR";
    private static readonly Guid Balanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    private string StatePath => Path.Combine(Folder, "superboost-state.json");

    private SuperBoostGamerOrchestrator NewOrchestrator() =>
        new(new SafetyNetService(Runner, Registry), new PowerPlanService(Runner), new ProcessLassoEngine(), Registry,
            memoryCleaner: null, processRunner: Runner, timerManager: new WindowsTimerResolutionManager(), stateStore: new SuperBoostStateFile(StatePath));

    [Fact]
    public async Task BoostLeftPendingByACrashIsRecoveredAndRolledBackInTheNextSession()
    {
        Registry.SetValue(GameDvr, "AppCaptureEnabled", 0);
        var tweak = SuperBoostRegistryTweakState.Capture(GameDvr, "AppCaptureEnabled", true, 1, null);
        var original = new SuperBoostOriginalState("sb-1", DateTime.UtcNow, Balanced, PowerProfileType.Balanced, 0, false,
            new ProcessLassoSettings(), [tweak]);
        var state = new SuperBoostPersistedState(1, DateTime.UtcNow, "1.0", "sb-1", original, [tweak], false, true, false, []);
        Assert.True(new SuperBoostStateFile(StatePath).TrySave(state, out var error), error);

        var orchestrator = NewOrchestrator();

        Assert.True(await orchestrator.RecoverPendingAsync());
        Assert.True(orchestrator.IsRestoredFromPreviousSession);
        Assert.True(await orchestrator.DeactivateSuperBoostAsync("sb-1"));
        Assert.Equal(1, Registry.GetValue(GameDvr, "AppCaptureEnabled"));
        Assert.Contains(Runner.Calls, c => c.Arguments == "/setactive " + Balanced.ToString("D"));
        Assert.False(File.Exists(StatePath));
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"snapshotId\":\"../../x\"}")]
    [InlineData("{\"schemaVersion\":\"1\"}")]
    public async Task TamperedStateIsSetAsideWithAWarningInsteadOfBeingTrusted(string content)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(StatePath, content);

        var orchestrator = NewOrchestrator();

        Assert.False(await orchestrator.RecoverPendingAsync());
        Assert.NotNull(orchestrator.RecoveryWarning);
        Assert.False(File.Exists(StatePath));
    }
}
