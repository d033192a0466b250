/*
 * Exercises the official uninstaller's guard rails. The Steam waiter must give up while the game
 * manifest is still on disk, and a machine-wide uninstaller outside trusted folders must not be
 * elevated. Location trust must check owners and write rights along the path. The fakes record
 * what would have been launched instead of starting processes, and FakeAclReader supplies a
 * security snapshot per path, falling back to a default one.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

public sealed class OfficialUninstallerTests
{
    /// <summary>Stands in for Steam: records the URI and leaves the game installed.</summary>
    private sealed class FakeSteam : IShellLauncher
    {
        /// <summary>
        /// Every launched target, in call order.
        /// </summary>
        public List<string> Targets { get; } = [];

        public Task LaunchAsync(string target, CancellationToken cancellationToken)
        {
            Targets.Add(target);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records each file that would have run without elevation and answers with the exit code given
    /// at construction and empty output.
    /// </summary>
    private sealed class FakeUnelevatedLauncher(int exitCode) : IUnelevatedProcessLauncher
    {
        public List<string> Files { get; } = [];

        public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Files.Add(fileName);
            return Task.FromResult(FakeProcessRunner.Result(exitCode, ""));
        }
    }

    private sealed class FakeAclReader : IPathAclReader
    {
        public Dictionary<string, PathSecuritySnapshot> Overrides { get; } = new();

        /// <summary>
        /// A path without an override reads as owned by TrustedInstaller, with Users limited to
        /// read and execute plus a second, inherit-only full-control entry; that default is
        /// expected to count as trusted.
        /// </summary>
        public PathSecuritySnapshot Read(string path, bool isDirectory) =>
            Overrides.GetValueOrDefault(path) ?? new PathSecuritySnapshot(TrustedInstaller,
            [
                new PathAccessEntry(Users, PathRights.ReadAndExecute, IsAllow: true, IsInheritOnly: false),
                new PathAccessEntry("S-1-3-0", PathRights.FullControl, IsAllow: true, IsInheritOnly: true)
            ]);
    }

    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    private const string Users = "S-1-5-32-545";

    [Fact]
    public async Task Steam_WhileTheGameManifestStays_TimesOut()
    {
        using var steam = new TempFolder();
        // The manifest exists and the fake launcher never removes it, so the game never looks
        // uninstalled.
        steam.File(Path.Combine("steamapps", "appmanifest_440.acf"));
        var launcher = new FakeSteam();
        var waiter = new SteamUninstallWaiter(new FileSystemAccessor(), new FakeRegistry(), launcher);

        // The 100 ms and 10 ms spans keep the expected timeout quick.
        var result = await waiter.UninstallAsync(440, Path.Combine(steam.Path, "steam.exe"),
            TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(10), null, CancellationToken.None);

        Assert.Equal(SteamUninstallOutcome.TimedOut, result.Outcome);
        Assert.Equal(["steam://uninstall/440"], launcher.Targets);
    }

    [Fact]
    public async Task MachineWideUninstallerInAnUntrustedFolder_RunsUnelevatedAndExplainsTheRefusal()
    {
        var runner = new FakeProcessRunner();
        // Every unelevated run is answered with exit code 740.
        var unelevated = new FakeUnelevatedLauncher(exitCode: 740);
        var official = new OfficialUninstaller(runner, new FileSystemAccessor(), new FakeRegistry(), unelevatedLauncher: unelevated);
        var app = new InstalledApplication
        {
            DisplayName = "Acme",
            Source = AppSource.RegistryHklm,
            RegistryKeyPath = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Acme"
        };

        // The uninstaller lies under /home/user, which is not a trusted root, while the entry
        // comes from HKLM and asks for elevation.
        var result = await official.RunAsync(app, new ParsedUninstallCommand("/home/user/acme/unins.exe", "/S"),
            TimeSpan.FromMinutes(1), requiresElevation: true, progress: null, CancellationToken.None);

        Assert.False(result.Succeeded);
        // Nothing went through the ordinary runner, and the file ran once, unelevated.
        Assert.Empty(runner.Calls);
        Assert.Equal(["/home/user/acme/unins.exe"], unelevated.Files);
        Assert.Contains("otros usuarios", result.Message);
    }

    [Fact]
    public void LocationTrust_RequiresTrustedOwnersAndNoForeignWriteRightsUpToTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "pf");
        var exe = Path.Combine(root, "Acme", "unins.exe");
        var acl = new FakeAclReader();
        // Only paths under root are candidates for elevation.
        var trust = new UninstallerLocationTrust(acl, [root]);

        Assert.True(trust.IsTrustedForElevation(exe));
        Assert.False(trust.IsTrustedForElevation(Path.Combine(Path.GetTempPath(), "other", "unins.exe")));
        // A relative path is refused too.
        Assert.False(trust.IsTrustedForElevation("unins.exe"));

        // Users gaining Modify on a folder between root and the file is enough to refuse the file
        // itself.
        acl.Overrides[Path.Combine(root, "Acme")] = new PathSecuritySnapshot(TrustedInstaller,
            [new PathAccessEntry(Users, PathRights.Modify, IsAllow: true, IsInheritOnly: false)]);
        Assert.False(trust.IsTrustedForElevation(exe));

        acl.Overrides.Clear();
        // An owner outside the trusted set is refused even when there are no access entries.
        acl.Overrides[exe] = new PathSecuritySnapshot(Users, []);
        Assert.False(trust.IsTrustedForElevation(exe));

        // A snapshot that could not be read is refused.
        acl.Overrides[exe] = PathSecuritySnapshot.Unreadable("denied");
        Assert.False(trust.IsTrustedForElevation(exe));
    }
}
