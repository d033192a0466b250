/*
 * Tests the network service's gaming adapter tweaks against a FakeRegistry and a scripted
 * FakeProcessRunner, with a real FileRollbackJournal writing into a temp folder. The runner's
 * handler picks its reply by matching text in each command: the route query gets the active
 * Ethernet JSON, the property read gets two adapter properties, and the set script is where the
 * journal ordering is checked. Each test instance gets its own journal folder, and Dispose deletes
 * it afterwards.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.SafetyNet;
using JaldeZo.Services.Network;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Network;

/// <summary>Apply and restore run through SafetyNet's journal, kept in a temporary folder.</summary>
public sealed class AdapterTweakTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own folder, so pending entries left by one test
    /// never show up in another test's GetPendingAsync count.
    /// </summary>
    private readonly string _journalDirectory = Path.Combine(Path.GetTempPath(), "jaldezo-net-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Must stay in step with the Guid in OfflineProviders.ActiveEthernet, because this test
    /// expects the service to write under the interface key of the adapter the route query returns.
    /// </summary>
    private const string InterfaceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{01234567-89AB-CDEF-0123-456789ABCDEF}";
    private const string SystemProfile = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// The Exists check covers tests that never got as far as creating the journal folder.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_journalDirectory))
            Directory.Delete(_journalDirectory, recursive: true);
    }

    [Fact]
    public async Task ApplyJournalsOriginalsBeforeSetting_ThenRestorePutsThemBack()
    {
        var registry = new FakeRegistry();
        // Seeding 2 gives restore an original that differs from the applied value of 1, so a
        // restore that did nothing would fail the assertion further down.
        registry.SetValue(InterfaceKey, "TcpAckFrequency", 2);
        // Declared before the runner so the handler closure can reach the journal, which itself
        // needs the runner; the null-forgiving access holds because the set script runs only after
        // the assignment below.
        FileRollbackJournal? journal = null;
        var runner = new FakeProcessRunner { Handler = (_, command) =>
        {
            if (command.Contains("foreach") && command.Contains("Set-NetAdapterAdvancedProperty"))
            {
                // Every original must be journaled before the set script runs.
                Assert.Equal(2, journal!.GetPendingAsync().Result.Count(e => e.Kind == RollbackKind.AdapterProperty));
                // .Result blocks because Handler is synchronous; the reply holds one OK line per
                // keyword, the shape this test expects the set script to return.
                return (0, "OK:*EEE\nOK:*FlowControl");
            }

            // The property read reports *EEE as 1 and *FlowControl as 3, and these become the
            // journaled originals; any other command succeeds with empty output.
            return (0, command.Contains("Get-NetRoute") ? OfflineProviders.ActiveEthernet
                : command.Contains("Get-NetAdapterAdvancedProperty") ? """[{"Keyword":"*EEE","Value":"1"},{"Keyword":"*FlowControl","Value":"3"}]"""
                : "");
        } };
        journal = new FileRollbackJournal(runner, registry, directory: _journalDirectory);
        var service = OfflineProviders.Service(runner, registry, journal);

        var applied = await service.ApplyGamingAdapterTweaksAsync();

        Assert.True(applied.Passed, applied.Details);
        // Apply must change the seeded 2 to 1.
        Assert.Equal(1, registry.GetValue(InterfaceKey, "TcpAckFrequency"));
        // Two adapter properties plus the nine registry values whose keys exist or may be created.
        Assert.Equal(11, (await journal.GetPendingAsync()).Count);

        // Restore is expected to replay and clear the journal: the seeded 2 comes back, the value
        // that did not exist before apply is removed, and *EEE is set back to its original '1'.
        var restored = await service.RestoreDefaultAdapterTweaksAsync();

        Assert.True(restored.Passed, restored.Details);
        Assert.Equal(2, registry.GetValue(InterfaceKey, "TcpAckFrequency"));
        // SystemResponsiveness was never seeded, so restoring it means deleting it rather than
        // writing a value.
        Assert.Null(registry.GetValue(SystemProfile, "SystemResponsiveness"));
        Assert.Contains(runner.Calls, c => c.Arguments.Contains("-RegistryKeyword '*EEE' -RegistryValue '1'"));
        Assert.Empty(await journal.GetPendingAsync());
    }

    [Fact]
    public async Task Report_ReadsAdapterPropertiesAndRegistryState()
    {
        var registry = new FakeRegistry();
        // The values seeded here, together with *EEE reported as Disabled, decide which flags in
        // the expected array are true.
        registry.SetValue(SystemProfile, "NetworkThrottlingIndex", -1);
        registry.SetValue(SystemProfile, "SystemResponsiveness", 0);
        var runner = new FakeProcessRunner { Handler = (_, command) => (0, command.Contains("Get-NetRoute")
            ? OfflineProviders.ActiveEthernet
            : """[{"Keyword":"*EEE","Value":"Disabled"},{"Keyword":"*FlowControl","Value":"3"}]""") };

        var report = await OfflineProviders.Service(runner, registry).GetAdapterTweaksAsync();

        Assert.Equal("Ethernet", report.AdapterName);
        Assert.False(report.IsGamingOptimized);
        // The array follows the order of report.Tweaks, so reordering the service's tweak list
        // changes this expectation even if no state changes.
        Assert.Equal([true, true, true, false, true, true, false, false], report.Tweaks.Select(t => t.IsApplied));
    }

    [Fact]
    public async Task ApplyRefusesWithoutJournal_AndWhenNoAdapterIsActive()
    {
        // The only adapter is up but has an empty Guid and no default route, so the service must
        // find no active adapter.
        var runner = new FakeProcessRunner { Handler = (_, _) => (0, """[{"Name":"Wi-Fi","Guid":"","Status":"Up","HasDefaultRoute":false}]""") };
        var withoutJournal = new NetworkDiagnosticService(new OfflineProviders(), new OfflineProviders(), new OfflineProviders(), runner);
        var noActive = OfflineProviders.Service(runner, new FakeRegistry(), new FileRollbackJournal(runner, new FakeRegistry(), directory: _journalDirectory));

        Assert.False((await withoutJournal.ApplyGamingAdapterTweaksAsync()).Passed);
        // Without a journal the service must refuse before running any command.
        Assert.Empty(runner.Calls);
        var result = await noActive.ApplyGamingAdapterTweaksAsync();
        Assert.False(result.Passed);
        // With a journal it gets exactly one call, the adapter query, and stops when no adapter is
        // active.
        Assert.Single(runner.Calls);
    }
}
