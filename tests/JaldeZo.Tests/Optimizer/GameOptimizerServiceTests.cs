/*
 * Runs GameOptimizerService against real files in a temp folder. A Steam locator reports every app
 * as installed in one folder, a path resolver maps every user folder to another, and backups go
 * under the same temp root. The tests trace optimize, check and restore end to end: the original
 * bytes must come back, an autoexec.cfg must not remain after restore, and only the chosen tweak
 * may change a file.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Tests.Optimizer;

public sealed class GameOptimizerServiceTests : TempFolderTest
{
    private readonly FileSystemAccessor _fs = new();

    /// <summary>
    /// Creates the subfolder on demand and returns its full path; repeated calls for the same name
    /// return the same folder.
    /// </summary>
    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;

    /// <summary>
    /// Every call points at the same subfolders, so a second service built in one test shares the
    /// files and backups of the first.
    /// </summary>
    private GameOptimizerService NewService(GameConfigOptimizerService? engine = null) =>
        new(new InstalledSteamGames(Dir("install")), _fs, new WindowsCpuTopologyProvider(), new TempPaths(Dir("local")),
            engine, new GameBackupLocation(Dir("backups"), Dir("legacy"), _ => true));

    [Fact]
    public async Task OptimizingCountsModifiedFilesAndRestoreBringsBackTheOriginalBytes()
    {
        // The code names the file @"cfg\client.cfg"; off Windows that is one file name in the install folder.
        string client = Path.Combine(Dir("install"), @"cfg\client.cfg");
        // On Windows this is the cfg subfolder; elsewhere the name holds a literal backslash and
        // the parent is the install folder itself.
        string cfg = Path.GetDirectoryName(client)!;
        Directory.CreateDirectory(cfg);
        // CRLF endings and exact UTF-8 bytes let the restore check catch any change to line
        // endings or encoding.
        byte[] original = "fps.limit \"144\"\r\ngrass.on \"true\"\r\n"u8.ToArray();
        File.WriteAllBytes(client, original);
        var service = NewService();

        GameOptimizationReport report = await service.OptimizeGameWithReportAsync("Rust");

        Assert.True(report.Result.Success, report.Result.Message);
        // Two files must be counted, and after restore the test also requires that no autoexec.cfg
        // remains beside client.cfg.
        Assert.Equal(2, report.AppliedFiles);
        // fps.limit must go from the original 144 to 0.
        Assert.Contains("fps.limit \"0\"", File.ReadAllText(client));
        Assert.True(await service.IsGameOptimizedAsync("Rust"));

        var restored = await service.RestoreOriginalConfigWithReportAsync("Rust", CancellationToken.None);

        Assert.True(restored.AllSucceeded);
        // A byte-for-byte comparison, so restoring the same text with different line endings still
        // fails.
        Assert.Equal(original, File.ReadAllBytes(client));
        Assert.False(File.Exists(Path.Combine(cfg, "autoexec.cfg")));
        Assert.False(await service.IsGameOptimizedAsync("Rust"));
    }

    [Fact]
    public async Task ScanListsInstalledGamesWhenAWildcardConfigFolderIsMissing()
    {
        // Elden Ring's config sits under AppData\EldenRing\*; that folder does not exist here.
        IReadOnlyList<DetectedGame> games = await NewService().ScanSupportedGamesAsync();

        // A game whose wildcard config folder is missing must not stop the scan from listing Rust
        // as installed.
        Assert.Contains(games, g => g.GameProfile.Id == "Rust" && g.IsInstalled);
    }

    [Fact]
    public async Task EngineGamePreviewsCurrentValuesAndAppliesOnlyTheChosenTweak()
    {
        // Engine.ini sits under the local folder that TempPaths returns for every user path, so
        // the engine's path lookup finds it; Dir creates every segment.
        string engineIni = Path.Combine(Dir(Path.Combine("local", "ShooterGame", "Saved", "Config", "Windows")), "Engine.ini");
        const string original = "[SystemSettings]\nr.CreateShadersOnLoad=0\n";
        File.WriteAllText(engineIni, original);
        // The engine gets 8192 from the last argument; with that value the preview below must
        // propose a streaming pool line ending in "= 4096".
        var engine = new GameConfigOptimizerService(_fs, new TempPaths(Dir("local")),
            new GameBackupLocation(Dir("backups"), Dir("legacy"), _ => true), () => 8192);
        var service = NewService(engine);

        GameProfilePreview? preview = await service.PreviewOptimizationAsync("ArkSurvivalAscended");

        Assert.NotNull(preview);
        // The current value is read from the file, where it is 0.
        Assert.Equal("0", preview.Choices.Single(c => c.Id == "UE5_CREATE_SHADERS_ON_LOAD").CurrentValue);
        Assert.Contains(preview.Choices, c => c.Id == "UE5_STREAMING_POOL_SIZE" && c.NewValue.EndsWith("= 4096"));

        // Only the chosen tweak id is applied, so the file must differ from the original in that
        // one line and gain no streaming pool line.
        var report = await service.OptimizeGameWithReportAsync("ArkSurvivalAscended", ["UE5_CREATE_SHADERS_ON_LOAD"]);

        Assert.Equal(1, report.AppliedFiles);
        Assert.Equal("[SystemSettings]\nr.CreateShadersOnLoad=1\n", File.ReadAllText(engineIni));
        Assert.True(await service.IsGameOptimizedAsync("ArkSurvivalAscended"));
        // The bool-returning restore must also bring back the exact original text.
        Assert.True(await service.RestoreOriginalConfigAsync("ArkSurvivalAscended"));
        Assert.Equal(original, File.ReadAllText(engineIni));
    }

    /// <summary>Every Steam app counts as installed in one folder.</summary>
    private sealed class InstalledSteamGames(string installDir) : ISteamLibraryLocator
    {
        public IReadOnlyList<string> GetAllLibraryFolders() => [];
        public IEnumerable<string> GetLibraryPaths() => [];
        public string? GetSteamInstallPath() => null;
        public string? FindGameInstallPath(string gameSubdir) => null;
        public string? FindCs2UserDataConfig() => null;
        /// <summary>
        /// The null! defaults satisfy non-nullable parameters; every app reports installed whatever
        /// is passed.
        /// </summary>
        public bool IsSteamAppInstalled(uint appId, string gameSubdir = null!, string executableRelativePath = null!) => true;
        /// <summary>
        /// Every game resolves to this one folder, which is why Rust finds the client.cfg the first
        /// test writes there.
        /// </summary>
        public string FindSteamAppInstallPath(uint appId) => installDir;
        public string FindEpicInstallPath(params string[] appNamesOrTitles) => null!;
        public IReadOnlyList<string> GetDriveRoots() => [];
    }

    /// <summary>All user folders point at one temp folder.</summary>
    private sealed class TempPaths(string dir) : IGamePathResolver
    {
        public string GetUserProfilePath() => dir;
        public string GetDocumentsPath() => dir;
        public string GetLocalAppDataPath() => dir;
        public string GetAppDataPath() => dir;
    }
}
