/*
 * Drives DeepUninstallerService end to end against an ExportingRegistry, the real file system
 * under temporary folders, and a safety net that only records restore point requests. A purge
 * removes the selected registry keys after exporting them beside a rollback manifest in the
 * quarantine root. Rollback reads that manifest and reimports the exports through
 * ImportRegFileAsync. Further cases cover the restore point description, a failed scan, a backup
 * rewritten with an out-of-scope key, and the folder quarantine store on its own.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

public sealed class PurgeTests
{
    /// <summary>
    /// The app's own key; its last segment matches that of the uninstall key used by App, and its
    /// Settings subkey must come back on rollback.
    /// </summary>
    private const string AppKey = @"HKCU\SOFTWARE\AcmeToolJz";

    /// <summary>Records the restore point requests of the purge.</summary>
    private sealed class RecordingSafetyNet : ISafetyNetService
    {
        public List<string> Descriptions { get; } = [];

        /// <summary>
        /// Each call stores its description and returns a point stamped with the current UTC time.
        /// </summary>
        public Task<RestorePointInfo> CreateRestorePointAsync(string description, RestorePointType type = RestorePointType.ModifySettings, CancellationToken cancellationToken = default)
        {
            Descriptions.Add(description);
            return Task.FromResult(new RestorePointInfo(description, DateTime.UtcNow, type, 1));
        }

        /// <summary>
        /// The backup, restore and listing members throw NotSupportedException; only
        /// IsSystemProtectionEnabledAsync answers, always with true.
        /// </summary>
        public Task<RegistryBackupInfo> BackupRegistryKeysAsync(string hivePath, string backupDirectory, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> RestoreRegistryBackupAsync(string backupFilePath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<RestorePointInfo>> ListRestorePointsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> IsSystemProtectionEnabledAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    }

    /// <summary>
    /// Each call builds a fresh registry seeded with AppKey and AppKey\Settings, so tests share no
    /// state; the same runner feeds both discovery and the service.
    /// </summary>
    private static (DeepUninstallerService Service, ExportingRegistry Registry, RecordingSafetyNet SafetyNet) Build(FakeProcessRunner runner)
    {
        var registry = new ExportingRegistry();
        registry.SetValue(AppKey, "InstallPath", "somewhere");
        registry.SetValue(AppKey + @"\Settings", "Theme", "dark");
        var fs = new FileSystemAccessor();
        var safetyNet = new RecordingSafetyNet();
        var service = new DeepUninstallerService(
            new AppDiscoveryEngine(registry, runner), new RegistryResidualScanner(registry),
            new FileSystemResidualScanner(fs), registry, fs, runner, safetyNet);
        return (service, registry, safetyNet);
    }

    /// <summary>
    /// Every app built here comes from HKCU with the same uninstall key; only the display name
    /// varies.
    /// </summary>
    private static InstalledApplication App(string name) => new()
    {
        DisplayName = name,
        Source = AppSource.RegistryHkcu,
        RegistryKeyPath = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AcmeToolJz"
    };

    [Fact]
    public async Task Uninstall_PurgesTheSelectedKeysIntoAManifest_AndRollbackPutsThemBack()
    {
        using var quarantine = new TempFolder();
        var (service, registry, safetyNet) = Build(new FakeProcessRunner());
        var app = App("AcmeToolJz");

        // The plan lists candidate keys, and AppKey is expected among them, compared without
        // regard to case.
        var plan = await service.PlanPurgeAsync(app);
        Assert.Contains(AppKey, plan.RegistryKeys, StringComparer.OrdinalIgnoreCase);

        // Only AppKey is selected, and QuarantineRoot sends the backups and the manifest into the
        // temporary folder.
        var report = await service.UninstallAsync(app, new ResidualSelection { RegistryKeys = [AppKey] },
            new DeepUninstallOptions { QuarantineRoot = quarantine.Path });

        Assert.True(report.Result.Success, report.Result.ErrorMessage);
        Assert.False(registry.KeyExists(AppKey));
        Assert.Contains(UninstallPhase.RemovingRegistry, report.Result.CompletedPhases);
        Assert.Single(safetyNet.Descriptions);
        Assert.True(File.Exists(report.Result.RollbackFilePath));

        // Rollback reimports the exported text, so the Settings value returns as the string dark.
        Assert.True(await service.RollbackUninstallAsync(report.Result.RollbackFilePath!));
        Assert.Equal("dark", registry.GetValue(AppKey + @"\Settings", "Theme"));
    }

    [Fact]
    public async Task Rollback_BackupRewrittenWithAnotherProgramsClsid_IsRefused()
    {
        using var quarantine = new TempFolder();
        var (service, registry, _) = Build(new FakeProcessRunner());
        var report = await service.UninstallAsync(App("AcmeToolJz"), new ResidualSelection { RegistryKeys = [AppKey] },
            new DeepUninstallOptions { QuarantineRoot = quarantine.Path });
        const string ForeignClsid = @"HKCU\SOFTWARE\Classes\CLSID\{0D43FE01-F093-11CF-8940-00A0C9054228}";
        // registry_000.reg is expected in the same folder as the manifest.
        var backup = Path.Combine(Path.GetDirectoryName(report.Result.RollbackFilePath)!, "registry_000.reg");
        // Appends a key outside the app's scope, with a default value, to the backup that the
        // manifest points at.
        File.AppendAllLines(backup, [$"[{ForeignClsid}]", "\"\"=\"other\""]);

        // The app declared no GUID, so no CLSID key is in its scope.
        Assert.False(await service.RollbackUninstallAsync(report.Result.RollbackFilePath!));
        // Nothing from the rejected backup reached the registry.
        Assert.False(registry.KeyExists(ForeignClsid));
    }

    [Fact]
    public async Task Uninstall_NameWithSymbolsAndLength_StillGetsAValidRestorePointDescription()
    {
        using var quarantine = new TempFolder();
        var (service, _, safetyNet) = Build(new FakeProcessRunner());

        // The ™ sign and 120 extra characters push the name past the limit; no selection is
        // passed.
        var report = await service.UninstallAsync(App("AcmeToolJz™ " + new string('X', 120)), null,
            new DeepUninstallOptions { QuarantineRoot = quarantine.Path });

        Assert.True(report.Result.Success, report.Result.ErrorMessage);
        var description = Assert.Single(safetyNet.Descriptions);
        // The description must stay within 100 characters and use only letters, digits, spaces and
        // the listed punctuation.
        Assert.True(description.Length <= 100);
        Assert.Matches(@"^[\p{L}\p{N} _\-.,:;()\[\]#+/&']+$", description);
    }

    [Fact]
    public async Task Uninstall_FailedScanOrUnplannedSelection_IsNotReportedAsACleanSuccess()
    {
        using var quarantine = new TempFolder();
        // Every process call fails with exit code 1.
        var (service, registry, _) = Build(new FakeProcessRunner { Handler = (_, _) => (1, "") });

        // HKCU\SOFTWARE\Other is not part of the plan.
        var report = await service.UninstallAsync(App("AcmeToolJz"),
            new ResidualSelection { RegistryKeys = [@"HKCU\SOFTWARE\Other"] },
            new DeepUninstallOptions { QuarantineRoot = quarantine.Path });

        // The task listing failed, so the result carries the scan error; the unplanned key is untouched.
        Assert.False(report.Result.Success);
        // One failure must start with the fixed prefix that marks the scan error.
        Assert.Contains(report.Result.Failures, f => f.StartsWith("Escaneo incompleto"));
        // AppKey, never selected, is still present.
        Assert.True(registry.KeyExists(AppKey));
    }

    [Fact]
    public async Task QuarantineStore_MovesAFolderAside_AndRestoresItInPlace()
    {
        using var temp = new TempFolder();
        var original = Path.Combine(temp.Path, "AcmeData");
        // Creates AcmeData\cfg\settings.ini containing a=1.
        temp.File(Path.Combine("AcmeData", "cfg", "settings.ini"), "a=1");
        var folder = Path.Combine(temp.Path, "Quarantine", "run");
        Directory.CreateDirectory(folder);
        var store = new FileSystemQuarantineStore();

        // Moves AcmeData into the run folder, passing 0001; RestoreAsync later works from the
        // returned entry alone.
        var entry = await store.MoveAsync(original, folder, "0001");
        Assert.False(Directory.Exists(original));

        // A restore never overwrites what now stands at the original place.
        Directory.CreateDirectory(original);
        await Assert.ThrowsAsync<IOException>(() => store.RestoreAsync(entry));
        // Once the blocking folder is removed, the same entry can be restored.
        Directory.Delete(original);

        await store.RestoreAsync(entry);
        Assert.Equal("a=1", File.ReadAllText(Path.Combine(original, "cfg", "settings.ini")));
        // A successful restore leaves nothing behind in quarantine.
        Assert.False(Directory.Exists(entry.QuarantinePath));
    }
}
