using JaldeZo.Core.Interfaces;
using JaldeZo.SafetyNet;
using JaldeZo.Services.Optimizer;
using JaldeZo.Tests.Fakes;
using JaldeZo.Tests.SafetyNet;

namespace JaldeZo.Tests.Optimizer;

public sealed class Win11DebloatServiceTests : IDisposable
{
    private const string AdvertisingKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";

    private readonly string _directory = Path.Combine(Path.GetTempPath(), "jaldezo-debloat-" + Guid.NewGuid().ToString("N"));
    private readonly FakeRegistry _registry = new();
    private readonly FakeProcessRunner _runner = new();

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    private Win11DebloatService NewService() =>
        new(_registry, _runner, journal: new FileRollbackJournal(_runner, _registry, directory: _directory));

    private async Task<DebloatItemStatus> StatusAsync(Win11DebloatService service, string key) =>
        (await service.GetDebloatItemsAsync()).Single(i => i.Key == key).CurrentStatus;

    [Fact]
    public async Task RegistryItemShowsItsStatusAndIsAppliedAndRestored()
    {
        _registry.SetValue(AdvertisingKey, "Enabled", 1);
        var service = NewService();
        Assert.Equal(DebloatItemStatus.NotApplied, await StatusAsync(service, "telemetry.advertising_id"));

        var applied = await service.ApplySelectedDebloatItemsAsync(["telemetry.advertising_id"]);

        Assert.Equal(1, applied.ItemsApplied);
        Assert.Equal(0, _registry.GetValue(AdvertisingKey, "Enabled"));
        Assert.Equal(DebloatItemStatus.Applied, await StatusAsync(service, "telemetry.advertising_id"));

        await service.RestoreDebloatItemsAsync(["telemetry.advertising_id"]);

        Assert.Equal(1, _registry.GetValue(AdvertisingKey, "Enabled"));
        Assert.Equal(DebloatItemStatus.NotApplied, await StatusAsync(service, "telemetry.advertising_id"));
    }

    [Fact]
    public async Task PreinstalledAppIsReadAndRemovedThroughAppx()
    {
        _runner.Handler = (_, script) => script.StartsWith("Get-AppxPackage |") ? (0, "Microsoft.MicrosoftSolitaireCollection\r\n") : (0, string.Empty);
        var service = NewService();
        Assert.Equal(DebloatItemStatus.Enabled, await StatusAsync(service, "bloatware.solitaire"));

        var applied = await service.ApplySelectedDebloatItemsAsync(["bloatware.solitaire"]);

        Assert.Equal(1, applied.ItemsApplied);
        Assert.Contains(_runner.Calls, c => c.Arguments.Contains("Remove-AppxPackage") && c.Arguments.Contains("MicrosoftSolitaireCollection"));
    }
}
