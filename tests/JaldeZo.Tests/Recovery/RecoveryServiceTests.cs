/*
 * Tests RecoveryService's repair and backup operations using a fake process runner, a fixed SFC
 * start clock and, where needed, a CBS log written to a temporary folder. Repairs are checked for
 * the exact executable, arguments and elevation flag the runner records, and for how exit codes
 * and tool output map to RepairStatus. Build wires every dependency in one place, so each test
 * overrides only elevation, the log path or a backup harvester. Backup tests create real files
 * under a temp folder and verify the copied tree.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Recovery;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;
using JaldeZo.Tests.Uninstaller;

namespace JaldeZo.Tests.Recovery;

public sealed class RecoveryServiceTests
{
    /// <summary>
    /// The clock handed to the service as the SFC start time; CBS lines stamped before it belong to
    /// earlier runs and are ignored.
    /// </summary>
    private static readonly DateTime SfcStart = new(2024, 5, 1, 10, 0, 0, 500);

    /// <summary>
    /// Stub elevation check that returns the flag passed to its constructor.
    /// </summary>
    private sealed class Elevation(bool elevated) : IElevationChecker
    {
        public bool IsElevated() => elevated;
    }

    /// <summary>
    /// Defaults to an elevated process; a null harvester or log path is passed through unchanged.
    /// </summary>
    private static RecoveryService Build(FakeProcessRunner runner, bool elevated = true, string? cbsLog = null,
        IGameSaveHarvester? gameSaves = null, IBrowserBackupHarvester? browsers = null)
        => new(runner, new CbsLogParser(), new DismOutputParser(), new LicenseExtractor(), new FakeRegistry(),
            new FileSystemAccessor(), new Elevation(elevated), gameSaves, browsers, () => SfcStart, cbsLog);

    [Fact]
    public async Task Sfc_ReadsOnlyThisRunsCbsLines_AndReportsWhatStaysCorrupt()
    {
        using var temp = new TempFolder();
        // The first line predates the start and is excluded. The two Verifying lines give 100 + 50
        // = 150 files scanned. a.dll and hosts are repaired, giving 2; hosts appears on two lines
        // yet counts once. b.dll cannot be repaired, giving 1. A line stamped within the start's
        // own second still counts, even though the start falls 500 ms into that second.
        var log = temp.File("CBS.log", string.Join("\n",
            "2024-05-01 09:00:00, Info CSI 00000001 [SR] Cannot repair member file [l:14]\"old.dll\" of Old",
            "2024-05-01 10:00:00, Info CSI 00000002 [SR] Verifying 100 (0x0000000000000064) components",
            "2024-05-01 10:00:01, Info CSI 00000003 [SR] Repairing corrupted file [ml:520{260},l:36{18}]\"\\??\\C:\\Windows\\System32\"\\[l:10]\"a.dll\" from store",
            "2024-05-01 10:00:02, Info CSI 00000004 [SR] Cannot repair member file [l:10]\"b.dll\" of B, hash mismatch",
            "2024-05-01 10:00:02, Info CSI 00000006 [SR] Repairing corrupted file \\??\\C:\\WINDOWS\\hosts from store",
            "2024-05-01 10:00:02, Info CSI 00000007 [SR] Repaired file \\??\\C:\\WINDOWS\\hosts by copying from store",
            "2024-05-01 10:00:03, Info CSI 00000005 [SR] Verifying 50 (0x0000000000000032) components"));
        var runner = new FakeProcessRunner();

        var result = await Build(runner, cbsLog: log).RunSystemFileCheckerAsync();

        // SFC runs exactly once, elevated, with /scannow.
        Assert.Equal(("sfc.exe", "/scannow", true), runner.Calls.Single());
        // A single file that stays corrupt makes the overall status CorruptoNoRecuperable, even
        // though other files were repaired.
        Assert.Equal(RepairStatus.CorruptoNoRecuperable, result.Status);
        Assert.Equal((150, 2, 1), (result.FilesScanned, result.FilesRepaired, result.FilesCorrupt));
        // Full paths are rebuilt by stripping the bracketed length markers and the \??\ prefix,
        // while b.dll only ever has a bare name. Repaired files come first in log order, followed
        // by the one that could not be repaired.
        Assert.Equal([@"C:\Windows\System32\a.dll", @"C:\WINDOWS\hosts", "b.dll"], result.AffectedFiles);
    }

    /// <summary>
    /// A log with no repair lines counts as NoProblemFound only when sfc itself exits 0; exit code
    /// 2 makes the result Failed.
    /// </summary>
    [Theory]
    [InlineData(0, RepairStatus.NoProblemFound)]
    [InlineData(2, RepairStatus.Failed)]
    public async Task Sfc_CleanLog_IsNoProblemOnlyWhenSfcItselfSucceeded(int exitCode, RepairStatus expected)
    {
        using var temp = new TempFolder();
        var log = temp.File("CBS.log", "2024-05-01 10:00:00, Info CSI 00000002 [SR] Verifying 100 (0x64) components");

        var result = await Build(new FakeProcessRunner { Handler = (_, _) => (exitCode, "") }, cbsLog: log)
            .RunSystemFileCheckerAsync();

        Assert.Equal(expected, result.Status);
    }

    /// <summary>
    /// Adding the reboot sentence turns Success into RequiresReboot with the same exit code 0.
    /// </summary>
    [Theory]
    [InlineData("The restore operation completed successfully.", 0, RepairStatus.Success)]
    [InlineData("The restore operation completed successfully. A system reboot is required.", 0, RepairStatus.RequiresReboot)]
    [InlineData("Error: 0x800f081f\nThe source files could not be found.", 0x800f081f, RepairStatus.Failed)]
    public async Task DismRestoreHealth_MapsTheToolOutput(string output, uint exitCode, RepairStatus expected)
    {
        // The code exceeds int.MaxValue, so it is converted unchecked into a negative int with the
        // same 32 bits, which is the form the runner reports.
        var runner = new FakeProcessRunner { Handler = (_, _) => (unchecked((int)exitCode), output) };

        var result = await Build(runner).RunDismRestoreHealthAsync();

        Assert.Equal(expected, result.Status);
        Assert.Equal(("dism.exe", "/Online /Cleanup-Image /RestoreHealth", true), runner.Calls.Single());
    }

    [Fact]
    public async Task Repairs_WithoutAdminOrConfirmation_RunNothing()
    {
        var runner = new FakeProcessRunner();
        // Without elevation, scan health and SFC return RequiresAdmin before starting anything.
        var service = Build(runner, elevated: false);

        Assert.Equal(RepairStatus.RequiresAdmin, (await service.RunDismScanHealthAsync()).Status);
        Assert.Equal(RepairStatus.RequiresAdmin, (await service.RunSystemFileCheckerAsync()).Status);
        // Even when elevated, the destructive variants fail without their confirm flag, and a
        // drive argument carrying extra text is rejected; the empty call list proves none of them
        // reached the runner.
        Assert.Equal(RepairStatus.Failed, (await Build(runner).CleanupComponentStoreAsync(resetBase: true)).Status);
        Assert.Equal(RepairStatus.Failed, (await Build(runner).RunCheckDiskAsync("C:", fixErrors: true)).Status);
        Assert.Equal(RepairStatus.Failed, (await Build(runner).RunCheckDiskAsync("C: & del", false, false)).Status);
        Assert.Empty(runner.Calls);
    }

    [Fact]
    public async Task CheckDisk_ConfirmedFix_RunsScanWithFixAndMapsTheExitCode()
    {
        var runner = new FakeProcessRunner { Handler = (_, _) => (1, "Windows has found problems and fixed them.") };

        // The drive text is passed through as given, lower case included, and exit code 1 with
        // this output counts as Success.
        var result = await Build(runner).RunCheckDiskAsync("d:", fixErrors: true, confirmFix: true);

        Assert.Equal(("chkdsk.exe", "d: /scan /f", true), runner.Calls.Single());
        Assert.Equal(RepairStatus.Success, result.Status);
        Assert.Equal("CheckDisk", result.OperationName);
    }

    [Fact]
    public async Task GameSaves_AreCopiedIntoTheTarget_OnlyWithConsent()
    {
        using var temp = new TempFolder();
        var profile = Path.Combine(temp.Path, "user");
        // Three sources are seeded: the profile's Saved Games, the documents folder's My Games,
        // and a Saved folder under a studio in local app data. The save under the Microsoft folder
        // is expected to be skipped, so three files are copied.
        temp.File(Path.Combine("user", "Saved Games", "GameA", "slot1.sav"), "save");
        temp.File(Path.Combine("docs", "My Games", "GameB", "cfg.ini"), "cfg");
        temp.File(Path.Combine("local", "SomeStudio", "Saved", "x.sav"), "x");
        temp.File(Path.Combine("local", "Microsoft", "Saved", "skip.sav"), "no");
        var target = Path.Combine(temp.Path, "backup");
        // An empty publicRoots limits the harvester to the sources under the temp folder.
        var harvester = new GameSaveHarvester(new FileSystemAccessor(), profile, Path.Combine(temp.Path, "docs"),
            Path.Combine(temp.Path, "local"), publicRoots: []);
        var service = Build(new FakeProcessRunner(), gameSaves: harvester);

        // Without acknowledging sensitive data, the call fails and no target directory is created.
        var refused = await service.BackupGameSavesAsync(target);
        Assert.False(refused.Success);
        Assert.False(Directory.Exists(target));

        var result = await service.BackupGameSavesAsync(target, acknowledgeSensitiveData: true);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        Assert.Equal(3, result.FilesCopied);
        // Each source lands under GameSaves in its own subfolder, with local app data renamed to
        // LocalAppData.
        Assert.Equal("save", File.ReadAllText(Path.Combine(target, "GameSaves", "Saved Games", "GameA", "slot1.sav")));
        Assert.True(File.Exists(Path.Combine(target, "GameSaves", "My Games", "GameB", "cfg.ini")));
        Assert.True(File.Exists(Path.Combine(target, "GameSaves", "LocalAppData", "SomeStudio", "Saved", "x.sav")));

        // A target inside one of the source folders is refused, even with consent.
        var inside = await service.BackupGameSavesAsync(Path.Combine(profile, "Saved Games", "out"), acknowledgeSensitiveData: true);
        Assert.False(inside.Success);
    }

    [Fact]
    public async Task BrowserProfiles_AreCopiedIntoTheTarget()
    {
        using var temp = new TempFolder();
        // Seeds one Chrome profile and one Firefox profile, each holding a single file.
        temp.File(Path.Combine("local", "Google", "Chrome", "User Data", "Default", "Bookmarks"), "{}");
        temp.File(Path.Combine("roaming", "Mozilla", "Firefox", "Profiles", "abc.default", "places.sqlite"), "p");
        var target = Path.Combine(temp.Path, "backup");
        var harvester = new BrowserBackupHarvester(new FileSystemAccessor(), Path.Combine(temp.Path, "local"),
            Path.Combine(temp.Path, "roaming"), publicRoots: []);

        var result = await Build(new FakeProcessRunner(), browsers: harvester).BackupBrowserProfilesAsync(target, true);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        // Browsers are reported by name, and each profile folder is copied under Browsers/<name>
        // without the User Data or Profiles level.
        Assert.Equal(["Chrome", "Firefox"], result.DiscoveredItems);
        Assert.Equal(2, result.FilesCopied);
        Assert.True(File.Exists(Path.Combine(target, "Browsers", "Chrome", "Default", "Bookmarks")));
        Assert.True(File.Exists(Path.Combine(target, "Browsers", "Firefox", "abc.default", "places.sqlite")));
    }
}
