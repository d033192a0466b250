/*
 * Checks that UninstallerService completes a Steam game's standard uninstall once Steam has
 * removed its registry key. It also checks that a deep purge is refused for a free user before
 * anything changes. Build wires real services over a FakeRegistry, with a Steam launcher that
 * deletes the game's key when launched.
 */
using JaldeZo.Core.Models;
using JaldeZo.Infrastructure;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

public sealed class UninstallerServiceTests
{
    private const string SteamKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 570";

    private sealed class SteamThatUninstalls(FakeRegistry registry) : IShellLauncher
    {
        public Task LaunchAsync(string target, CancellationToken cancellationToken)
        {
            // Deleting the key is how this fake plays Steam finishing the uninstall.
            registry.DeleteKeyTree(SteamKey);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The licence file path lies in the temporary folder, and nothing here writes it.
    /// </summary>
    private static UninstallerService Build(FakeRegistry registry, TempFolder temp)
    {
        var runner = new FakeProcessRunner();
        var fs = new FileSystemAccessor();
        var deep = new DeepUninstallerService(new AppDiscoveryEngine(registry, runner), new RegistryResidualScanner(registry),
            new FileSystemResidualScanner(fs), registry, fs, runner);
        var licence = new AppLicenseService(registry, Path.Combine(temp.Path, "licence.dat"));
        return new UninstallerService(new AppDiscoveryEngine(registry, runner), runner, licence, deep, fs, registry,
            new SteamUninstallWaiter(fs, registry, new SteamThatUninstalls(registry)));
    }

    private static InstalledApp SteamGame() => new(new InstalledApplication
    {
        DisplayName = "Dota 2",
        Source = AppSource.RegistryHklm,
        RegistryKeyPath = SteamKey,
        UninstallString = @"""C:\Program Files (x86)\Steam\steam.exe"" steam://uninstall/570"
    });

    [Fact]
    public async Task StandardUninstall_SteamGame_SucceedsOnceSteamHasRemovedIt()
    {
        using var temp = new TempFolder();
        var registry = new FakeRegistry();
        registry.SetValue(SteamKey, "DisplayName", "Dota 2");

        var result = await Build(registry, temp).ExecuteStandardUninstallAsync(SteamGame());

        Assert.True(result.Success, result.ErrorMessage);
        // The key is gone because the fake launcher removed it.
        Assert.False(registry.KeyExists(SteamKey));
    }

    [Fact]
    public async Task DeepPurge_FreeUser_IsRefusedBeforeAnythingRuns()
    {
        using var temp = new TempFolder();
        var registry = new FakeRegistry();
        registry.SetValue(SteamKey, "DisplayName", "Dota 2");

        await Assert.ThrowsAsync<InvalidOperationException>(() => Build(registry, temp).ExecuteDeepPurgeAsync(SteamGame()));
        // The game's key is still present, so the refusal came before any removal.
        Assert.True(registry.KeyExists(SteamKey));
    }
}
