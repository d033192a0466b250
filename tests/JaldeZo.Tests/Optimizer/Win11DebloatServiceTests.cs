/*
 * Exercises Win11DebloatService against the shared fake registry and process runner. Status is
 * read per item key from GetDebloatItemsAsync, items are applied in a batch, and registry items
 * are also restored. App items are detected and removed through PowerShell Appx scripts, which the
 * fake runner answers by matching the script's prefix.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Tests.Optimizer;

public sealed class Win11DebloatServiceTests : TempFolderTest
{
    private const string AdvertisingKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";

    private Win11DebloatService NewService() =>
        new(Registry, Runner, journal: NewJournal());

    /// <summary>
    /// Single throws if the key is missing or appears twice, so this helper also pins that each key
    /// is listed exactly once.
    /// </summary>
    private async Task<DebloatItemStatus> StatusAsync(Win11DebloatService service, string key) =>
        (await service.GetDebloatItemsAsync()).Single(i => i.Key == key).CurrentStatus;

    [Fact]
    public async Task RegistryItemShowsItsStatusAndIsAppliedAndRestored()
    {
        Registry.SetValue(AdvertisingKey, "Enabled", 1);
        var service = NewService();
        Assert.Equal(DebloatItemStatus.NotApplied, await StatusAsync(service, "telemetry.advertising_id"));

        var applied = await service.ApplySelectedDebloatItemsAsync(["telemetry.advertising_id"]);

        Assert.Equal(1, applied.ItemsApplied);
        Assert.Equal(0, Registry.GetValue(AdvertisingKey, "Enabled"));
        Assert.Equal(DebloatItemStatus.Applied, await StatusAsync(service, "telemetry.advertising_id"));

        await service.RestoreDebloatItemsAsync(["telemetry.advertising_id"]);

        Assert.Equal(1, Registry.GetValue(AdvertisingKey, "Enabled"));
        Assert.Equal(DebloatItemStatus.NotApplied, await StatusAsync(service, "telemetry.advertising_id"));
    }

    [Fact]
    public async Task PreinstalledAppIsReadAndRemovedThroughAppx()
    {
        // Only scripts that start with the package listing return the Solitaire package name;
        // every other call succeeds with no output.
        Runner.Handler = (_, script) => script.StartsWith("Get-AppxPackage |") ? (0, "Microsoft.MicrosoftSolitaireCollection\r\n") : (0, string.Empty);
        var service = NewService();
        // A package that appears in the listing reads as Enabled rather than NotApplied.
        Assert.Equal(DebloatItemStatus.Enabled, await StatusAsync(service, "bloatware.solitaire"));

        var applied = await service.ApplySelectedDebloatItemsAsync(["bloatware.solitaire"]);

        Assert.Equal(1, applied.ItemsApplied);
        // Removal is checked only through the recorded argument text, which must name both the
        // cmdlet and the package.
        Assert.Contains(Runner.Calls, c => c.Arguments.Contains("Remove-AppxPackage") && c.Arguments.Contains("MicrosoftSolitaireCollection"));
    }
}
