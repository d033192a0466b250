/*
 * Drives TweakEngine and TweakBatchRunner over the in-memory Registry and Runner inherited from
 * TempFolderTest, with a fresh rollback journal in each test. Each test looks up a catalog tweak
 * by id. It then checks the registry value, the detected state, and what the journal still holds
 * as pending after an apply, a revert or a failed batch.
 */
using JaldeZo.SafetyNet;
using JaldeZo.Services.Optimizer.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks.Catalog;

namespace JaldeZo.Tests.Optimizer;

public sealed class TweakEngineTests : TempFolderTest
{
    private const string AdvertisingKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";

    /// <summary>
    /// Every collaborator shares the same fake Registry and Runner, so a value the engine writes is
    /// the one the test reads back and the one detection sees.
    /// </summary>
    private TweakEngine NewEngine(FileRollbackJournal journal) =>
        new(Registry, journal, new ScTweakServiceControl(Registry, Runner), new SystemProfile(Registry));

    [Fact]
    public async Task AppliedRegistryTweakIsDetectedAndRevertRestoresTheOldValue()
    {
        // Seeding 1 gives the revert a prior value to restore; the tweak itself writes 0.
        Registry.SetValue(AdvertisingKey, "Enabled", 1);
        var journal = NewJournal();
        var engine = NewEngine(journal);
        var tweak = TweakCatalog.Default.Find("privacy.disable-advertising-id")!;

        Assert.Equal(TweakState.Inactive, (await engine.DetectAsync(tweak)).State);
        Assert.True((await engine.ApplyAsync(tweak)).IsSuccess);
        Assert.Equal(0, Registry.GetValue(AdvertisingKey, "Enabled"));
        Assert.Equal(TweakState.Active, (await engine.DetectAsync(tweak)).State);

        var reverted = await engine.RevertAsync(tweak);

        Assert.True(reverted.IsSuccess, reverted.Message);
        Assert.Equal(1, Registry.GetValue(AdvertisingKey, "Enabled"));
        // A successful revert consumes the entry that the apply recorded, so nothing stays
        // pending.
        Assert.Empty(await journal.GetPendingAsync());
    }

    [Fact]
    public async Task RevertRefusesWhenTheValueWasChangedAfterwards()
    {
        var journal = NewJournal();
        var engine = NewEngine(journal);
        var tweak = TweakCatalog.Default.Find("privacy.disable-advertising-id")!;
        await engine.ApplyAsync(tweak);
        // The value 7 matches neither the applied 0 nor any saved prior value, so the engine
        // refuses to overwrite it, reports StateChanged and leaves 7 in place.
        Registry.SetValue(AdvertisingKey, "Enabled", 7);

        var reverted = await engine.RevertAsync(tweak);

        Assert.Equal(TweakOutcome.StateChanged, reverted.Outcome);
        Assert.Equal(7, Registry.GetValue(AdvertisingKey, "Enabled"));
    }

    [Fact]
    public async Task RiskyBatchAsksForRestorePointAndSkipsTheTweakWhenItFails()
    {
        var journal = NewJournal();
        // System protection is on for the system drive, so the service goes straight to the checkpoint.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients", "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}", new[] { @"\\?\Volume{1}\:(C:)" });
        // Only PowerShell fails, with exit code 1, so the checkpoint attempt fails while any other
        // process the runner starts succeeds.
        Runner.Handler = (file, _) => file == "powershell" ? (1, "Restauración deshabilitada") : (0, string.Empty);
        var runner = new TweakBatchRunner(NewEngine(journal), new SafetyNetService(Runner, Registry));
        var risky = TweakCatalog.Default.Find("security.disable-vbs")!;

        var result = await runner.RunAsync([risky]);

        Assert.Contains(Runner.Calls, c => c.Arguments.Contains("Checkpoint-Computer"));
        Assert.NotNull(result.RestorePointMessage);
        // Once the restore point cannot be made, the risky tweak is skipped: its single item
        // fails, and the empty journal shows that no change was recorded.
        Assert.Equal(TweakOutcome.Failed, Assert.Single(result.Items).Result.Outcome);
        Assert.Empty(await journal.GetPendingAsync());
    }
}
