using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Network;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Network;

public sealed class AdapterTweakTests
{
    private const string InterfaceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{01234567-89AB-CDEF-0123-456789ABCDEF}";
    private const string SystemProfile = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    [Fact]
    public async Task ApplyJournalsOriginalsBeforeSetting_ThenRestoreRollsBackNetworkOrigin()
    {
        var registry = new FakeRegistry();
        registry.SetValue(InterfaceKey, "TcpAckFrequency", 2);
        var journal = new MemoryJournal();
        var runner = new ScriptedProcessRunner(command =>
        {
            if (command.Contains("Set-NetAdapterAdvancedProperty"))
            {
                // Every original must be journaled before the set script runs.
                Assert.Contains(journal.Entries, e => e.Kind == RollbackKind.AdapterProperty && e.Name == "*EEE" && e.OriginalValue == "1");
                return ScriptedProcessRunner.Exit(0, "OK:*EEE\nOK:*FlowControl");
            }

            return command.Contains("Get-NetRoute")
                ? ScriptedProcessRunner.Exit(0, OfflineProviders.ActiveEthernet)
                : ScriptedProcessRunner.Exit(0, """[{"Keyword":"*EEE","Value":"1"},{"Keyword":"*FlowControl","Value":"3"}]""");
        });
        var service = OfflineProviders.Service(runner, registry, journal);

        var applied = await service.ApplyGamingAdapterTweaksAsync();

        Assert.True(applied.Passed, applied.Details);
        Assert.Equal(1, registry.GetValue(InterfaceKey, "TcpAckFrequency"));
        var ack = Assert.Single(journal.Entries, e => e.Name == "TcpAckFrequency");
        Assert.Equal(("2", RollbackKind.RegistryValue, "Network"), (ack.OriginalValue, ack.Kind, ack.Origin));
        // Two adapter properties plus the nine registry values whose keys exist or may be created.
        Assert.Equal(11, journal.Entries.Count);

        var restored = await service.RestoreDefaultAdapterTweaksAsync();

        Assert.True(restored.Passed, restored.Details);
        Assert.Equal(["Network"], journal.RolledBackOrigins);
        Assert.Contains("11", restored.Details);
    }

    [Fact]
    public async Task Report_ReadsAdapterPropertiesAndRegistryState()
    {
        var registry = new FakeRegistry();
        registry.SetValue(SystemProfile, "NetworkThrottlingIndex", -1);
        registry.SetValue(SystemProfile, "SystemResponsiveness", 0);
        var runner = new ScriptedProcessRunner(command => ScriptedProcessRunner.Exit(0, command.Contains("Get-NetRoute")
            ? OfflineProviders.ActiveEthernet
            : """[{"Keyword":"*EEE","Value":"Disabled"},{"Keyword":"*FlowControl","Value":"3"}]"""));

        var report = await OfflineProviders.Service(runner, registry).GetAdapterTweaksAsync();

        Assert.Equal("Ethernet", report.AdapterName);
        Assert.False(report.IsGamingOptimized);
        Assert.Equal([true, true, true, false, true, true, false, false], report.Tweaks.Select(t => t.IsApplied));
    }

    [Fact]
    public async Task ApplyRefusesWithoutJournal_AndWhenNoAdapterIsActive()
    {
        var runner = new ScriptedProcessRunner(_ => ScriptedProcessRunner.Exit(0, """[{"Name":"Wi-Fi","Guid":"","Status":"Up","HasDefaultRoute":false}]"""));
        var withoutJournal = new NetworkDiagnosticService(new OfflineProviders(), new OfflineProviders(), new OfflineProviders(), runner);
        var noActive = OfflineProviders.Service(runner, new FakeRegistry(), new MemoryJournal());

        Assert.False((await withoutJournal.ApplyGamingAdapterTweaksAsync()).Passed);
        Assert.Empty(runner.Commands);
        var result = await noActive.ApplyGamingAdapterTweaksAsync();
        Assert.False(result.Passed);
        Assert.Single(runner.Commands);
    }

    private sealed class MemoryJournal : IRollbackJournal
    {
        public List<RollbackEntry> Entries { get; } = new();

        public List<string> RolledBackOrigins { get; } = new();

        public string CurrentSessionId => "session";

        public Task RecordAsync(RollbackEntry entry, CancellationToken cancellationToken = default)
        {
            Entries.Add(entry);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<RollbackEntryResult>> RollbackOriginAsync(string origin, CancellationToken cancellationToken = default)
        {
            RolledBackOrigins.Add(origin);
            return Task.FromResult<IReadOnlyList<RollbackEntryResult>>(
                Entries.Where(e => e.Origin == origin).Select(e => new RollbackEntryResult(e, true, "ok")).ToList());
        }

        public Task<IReadOnlyList<RollbackEntry>> GetPendingAsync(string? sessionId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<RollbackEntryResult>> RollbackAllAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<int> DiscardAsync(IReadOnlyCollection<string> entryIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<RollbackEntryResult>> RollbackSessionAsync(string sessionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
