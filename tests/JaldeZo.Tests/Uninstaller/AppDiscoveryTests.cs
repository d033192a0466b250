using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

public sealed class AppDiscoveryTests
{
    private const string Hklm = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Hkcu = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static string Row(string name, string id, string version, string source)
        => $"{name,-22}{id,-28}{version,-10}{source}";

    [Fact]
    public async Task Discovery_ReadsRegistryAppxAndWinget_DroppingDuplicatesAndKeepingMultiWordNames()
    {
        var registry = new FakeRegistry();
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "DisplayName", "Acme Tool");
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "EstimatedSize", 2048);
        registry.SetValue($@"{Hklm}\{{11111111-2222-3333-4444-555555555555}}", "InstallDate", "20240131");
        registry.SetValue($@"{Hkcu}\AcmeUser", "DisplayName", "Acme Tool");
        registry.SetValue($@"{Hkcu}\Notes", "DisplayName", "Notes");
        registry.SetValue($@"{Hkcu}\Driver", "DisplayName", "Driver Pack");
        registry.SetValue($@"{Hkcu}\Driver", "SystemComponent", 1);
        registry.SetValue($@"{Hkcu}\NoName", "Publisher", "Nobody");

        var winget = string.Join("\n",
            Row("Name", "Id", "Version", "Source"),
            new string('-', 70),
            Row("Visual Studio Code", "Microsoft.VisualStudioCode", "1.85.0", "winget"),
            Row("Acme Tool", "Acme.Tool", "2.0", "winget"),
            Row("Local Thing", "ARP\\Machine\\X64\\Thing", "1.0", ""));
        var runner = new FakeProcessRunner((file, args) =>
            file == "winget.exe" ? FakeProcessRunner.Ok(winget)
            : args.Contains("Get-AppxPackage") ? FakeProcessRunner.Ok("""{"Name":"Contoso.Photos","Version":"3.1"}""")
            : FakeProcessRunner.Ok(""));

        var apps = await new AppDiscoveryEngine(registry, runner).DiscoverApplicationsAsync();

        Assert.Equal(["Acme Tool", "Notes", "Driver Pack", "Contoso.Photos", "Visual Studio Code"], apps.Select(a => a.DisplayName));
        var acme = apps[0];
        Assert.Equal(AppSource.RegistryHklm, acme.Source);
        Assert.Equal(2048 * 1024L, acme.EstimatedSizeBytes);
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
}
