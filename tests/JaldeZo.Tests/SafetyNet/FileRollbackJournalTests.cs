/*
 * Tests FileRollbackJournal persistence and rollback using a per-instance temporary directory, a
 * fake registry and a fake process runner. Each entry is captured before its change, saved to
 * disk, read back by a fresh journal instance, and rolled back by origin, by session or all at
 * once. A failed rollback stays pending with its failure recorded, and an obsolete entry stays
 * until it is discarded by id.
 */
using JaldeZo.Core.Models;
using JaldeZo.SafetyNet;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.SafetyNet;

public sealed class FileRollbackJournalTests : IDisposable
{
    private const string Desktop = @"HKCU\Control Panel\Desktop";
    private const string Origin = "Optimizar";

    /// <summary>
    /// A GUID in the folder name keeps each test instance's journal files apart; Dispose removes
    /// the folder.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "jaldezo-journal-" + Guid.NewGuid().ToString("N"));
    private readonly FakeRegistry _registry = new();
    private readonly FakeProcessRunner _runner = new();

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Every instance points at the same directory, so a new one reads what earlier instances
    /// wrote.
    /// </summary>
    private FileRollbackJournal NewJournal() => new(_runner, _registry, directory: _directory);

    /// <summary>Captures the value the way producers do, records it, then writes the new value.</summary>
    private async Task ChangeAsync(FileRollbackJournal journal, string key, string name, object value)
    {
        // Capture runs before SetValue, so the recorded entry holds the value as it was before the
        // change.
        var entry = RegistrySnapshot.Capture(_registry, journal.CurrentSessionId, key, name, value) with { Origin = Origin };
        await journal.RecordAsync(entry);
        _registry.SetValue(key, name, value);
    }

    [Fact]
    public async Task RecordedChangesRollBackNewestFirstAndLeaveTheJournal()
    {
        _registry.SetValue(Desktop, "MenuShowDelay", "400");
        var journal = NewJournal();
        // 400 → 0 → 100 produces two entries, saving 400 and then 0. Rolling back newest first
        // restores 0 and then 400; oldest first would finish on 0.
        await ChangeAsync(journal, Desktop, "MenuShowDelay", "0");
        await ChangeAsync(journal, Desktop, "MenuShowDelay", "100");

        // A second instance reads the same file: entries survive a restart.
        var reopened = NewJournal();
        Assert.Equal(2, (await reopened.GetPendingAsync()).Count);
        // The reopened instance has a new session id, so none of the stored entries belong to its
        // session.
        Assert.Empty(await reopened.GetPendingAsync(reopened.CurrentSessionId));

        var results = await reopened.RollbackOriginAsync(Origin);

        Assert.All(results, r => Assert.True(r.Success, r.Message));
        Assert.Equal("400", _registry.GetValue(Desktop, "MenuShowDelay"));
        // Successful rollbacks remove their entries from the file, as a fresh instance confirms.
        Assert.Empty(await NewJournal().GetPendingAsync());
    }

    [Fact]
    public async Task TargetOutsideTheAllowListFailsAndStaysForRetry()
    {
        // The Run key is not among the targets the journal is allowed to restore.
        const string run = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
        _registry.SetValue(run, "Updater", "evil.exe");
        var journal = NewJournal();
        await ChangeAsync(journal, run, "Updater", "other.exe");

        var result = Assert.Single(await journal.RollbackAllAsync());

        Assert.False(result.Success);
        // The refused rollback leaves the current value untouched.
        Assert.Equal("other.exe", _registry.GetValue(run, "Updater"));
        var kept = Assert.Single(await NewJournal().GetPendingAsync());
        // The entry stays pending with LastFailure set to the result's message, so it can be
        // retried later.
        Assert.Equal(result.Message, kept.LastFailure);
    }

    [Fact]
    public async Task RemovedServiceBecomesObsoleteUntilDiscarded()
    {
        // Every process call fails with exit code 1060 and a message saying the service does not
        // exist.
        _runner.Handler = (_, _) => (1060, "El servicio no existe.");
        var journal = NewJournal();
        await journal.RecordAsync(new RollbackEntry
        {
            SessionId = journal.CurrentSessionId, Origin = Origin, Kind = RollbackKind.ServiceStartType,
            Target = "DiagTrack", ExistedBefore = true, OriginalValue = "auto",
        });

        var result = Assert.Single(await journal.RollbackSessionAsync(journal.CurrentSessionId));

        // Restoring a start type runs sc.exe config, elevated, with the saved value.
        Assert.Equal(("sc.exe", "config DiagTrack start= auto", true), Assert.Single(_runner.Calls));
        // A missing service marks the entry obsolete rather than failed, and the reason is
        // persisted with it.
        Assert.NotNull(result.ObsoleteReason);
        var kept = Assert.Single(await journal.GetPendingAsync());
        Assert.Equal(result.ObsoleteReason, kept.ObsoleteReason);
        // Only ids present in the journal count, so the unknown "otro" adds nothing and the result
        // is 1.
        Assert.Equal(1, await journal.DiscardAsync([kept.Id, "otro"]));
        Assert.Empty(await NewJournal().GetPendingAsync());
    }
}
