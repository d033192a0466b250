/*
 * Checks that application discovery merges registry uninstall keys, Appx packages and winget's
 * table into one list, and that a Steam entry is filled in from the game's manifest files. Each
 * test seeds a FakeRegistry and a FakeProcessRunner, whose handler answers the winget and
 * PowerShell calls. The second test also reads a FakeFileSystem through GameCatalogProvider. The
 * expected order puts registry entries first, HKLM before HKCU, then Appx, then winget.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

public sealed class AppDiscoveryTests
{
    private const string Hklm = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Hkcu = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Pads name, id and version to 22, 28 and 10 columns, like winget's fixed-width list, so
    /// "Visual Studio Code" (18 characters) leaves spaces both inside and after the name.
    /// </summary>
    private static string Row(string name, string id, string version, string source)
        => $"{name,-22}{id,-28}{version,-10}{source}";

    [Fact]
    public async Task Discovery_ReadsRegistryAppxAndWinget_DroppingDuplicatesAndKeepingMultiWordNames()
    {
        var registry = new FakeRegistry();
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "DisplayName", "Acme Tool");
        // EstimatedSize is in kilobytes: 2048 is expected back as 2048 * 1024 = 2,097,152 bytes.
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "EstimatedSize", 2048);
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "InstallDate", "20240131");
        // Same display name as the HKLM entry, so it is expected to be dropped; the winget "Acme
        // Tool" row is dropped as well.
        registry.SetValue($@"{Hkcu}\AcmeUser", "DisplayName", "Acme Tool");
        registry.SetValue($@"{Hkcu}\Notes", "DisplayName", "Notes");
        registry.SetValue($@"{Hkcu}\Driver", "DisplayName", "Driver Pack");
        // SystemComponent = 1 does not hide the entry; it stays in the list with IsSystemComponent
        // set.
        registry.SetValue($@"{Hkcu}\Driver", "SystemComponent", 1);
        // No DisplayName, so this key yields no application.
        registry.SetValue($@"{Hkcu}\NoName", "Publisher", "Nobody");

        var winget = string.Join("\n",
            Row("Name", "Id", "Version", "Source"),
            new string('-', 70),
            Row("Visual Studio Code", "Microsoft.VisualStudioCode", "1.85.0", "winget"),
            Row("Acme Tool", "Acme.Tool", "2.0", "winget"),
            Row("Local Thing", "ARP\\Machine\\X64\\Thing", "1.0", ""));
        // winget.exe gets the table, any call whose arguments mention Get-AppxPackage gets one
        // JSON package, and every other call succeeds with empty output.
        var runner = new FakeProcessRunner { Handler = (file, args) =>
            file == "winget.exe" ? (0, winget)
            : args.Contains("Get-AppxPackage") ? (0, """{"Name":"Contoso.Photos","Version":"3.1"}""")
            : (0, "") };

        var apps = await new AppDiscoveryEngine(registry, runner).DiscoverApplicationsAsync();

        // Five registry keys, three winget rows and one Appx package shrink to five apps: the
        // duplicate Acme Tool entries, the nameless key and the ARP row are gone.
        Assert.Equal(["Acme Tool", "Notes", "Driver Pack", "Contoso.Photos", "Visual Studio Code"], apps.Select(a => a.DisplayName));
        var acme = apps[0];
        Assert.Equal(AppSource.RegistryHklm, acme.Source);
        Assert.Equal(2048 * 1024L, acme.EstimatedSizeBytes);
        // InstallDate "20240131" is read as year, month and day.
        Assert.Equal(new DateTime(2024, 1, 31), acme.InstallDate);
        Assert.True(apps[2].IsSystemComponent);
        Assert.Equal(AppSource.AppxPackage, apps[3].Source);
        Assert.Equal("1.85.0", apps[4].DisplayVersion);
        Assert.Equal(AppSource.Winget, apps[4].Source);

        // Only a registry entry of the machine hive may be treated as machine-wide.
        Assert.True(UninstallEntryTrust.IsMachineWide(acme));
        Assert.False(UninstallEntryTrust.IsMachineWide(apps[1]));
        Assert.False(UninstallEntryTrust.IsMachineWide(apps[4]));
    }

    [Fact]
    public async Task Discovery_SteamEntry_TakesFolderAndSizeFromTheGameManifest()
    {
        const string steam = @"D:\Steam";
        var registry = new FakeRegistry();
        registry.SetValue(@"HKCU\Software\Valve\Steam", "SteamPath", steam);
        registry.SetValue($@"{Hklm}\Steam App 440", "DisplayName", "Team Fortress 2");
        registry.SetValue($@"{Hklm}\Steam App 440", "UninstallString", @"""C:\Program Files (x86)\Steam\steam.exe"" steam://uninstall/440");
        var files = new FakeFileSystem();
        // libraryfolders.vdf lists one library at D:\Steam, with backslashes escaped as VDF writes
        // them, and the game's manifest sits in that library's steamapps folder.
        files.AddFile(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"0\" { \"path\" \"D:\\\\Steam\" } }");
        files.AddFile(Path.Combine(steam, "steamapps", "appmanifest_440.acf"),
            "\"AppState\" { \"appid\" \"440\" \"name\" \"Team Fortress 2\" \"installdir\" \"Team Fortress 2\" \"SizeOnDisk\" \"26000000000\" }");
        // The Steam registry key holds no size or folder; both are expected to come from the
        // manifest through GameCatalogProvider.
        var engine = new AppDiscoveryEngine(registry, new FakeProcessRunner(), gameCatalogProvider: new GameCatalogProvider(registry, files));

        var game = Assert.Single(await engine.DiscoverApplicationsAsync());

        Assert.Equal(Path.Combine(steam, "steamapps", "common", "Team Fortress 2"), game.InstallLocation);
        // SizeOnDisk is taken as bytes as it stands, unlike the registry's kilobyte EstimatedSize.
        Assert.Equal(26_000_000_000, game.EstimatedSizeBytes);
    }
}
