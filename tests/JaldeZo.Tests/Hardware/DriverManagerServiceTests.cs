using JaldeZo.Services.Hardware;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Hardware;

/// <summary>
/// Drives DriverManagerService through FakeProcessRunner. The handler answers the driver
/// enumeration with fixed text, the in-use query with JSON, and each delete with its own result,
/// choosing by argument text. The tests check parsing in both languages, the obsolete rule, the
/// purge outcome and its elevated calls, and update check and install through Windows Update
/// scripts.
/// </summary>
public sealed class DriverManagerServiceTests
{
    /// <summary>
    /// Four packages, in English and Spanish blocks. Two display packages share one original name,
    /// and two network packages share another, each pair with an older and a newer version.
    /// </summary>
    private const string EnumDrivers = """
        Microsoft PnP Utility

        Published Name:     oem3.inf
        Original Name:      nvlddmkm.inf
        Provider Name:      NVIDIA
        Class Name:         Display adapters
        Class GUID:         {4d36e968-e325-11ce-bfc1-08002be10318}
        Driver Version:     01/10/2024 31.0.15.4633
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        Nombre publicado:   oem7.inf
        Nombre original:    nvlddmkm.inf
        Nombre del proveedor: NVIDIA
        Nombre de clase:    Adaptadores de pantalla
        GUID de clase:      {4d36e968-e325-11ce-bfc1-08002be10318}
        Id. de extensión:   {00000000-0000-0000-0000-000000000000}
        Versión del controlador: 05/02/2024 31.0.15.5222
        Nombre del firmante: Microsoft Windows Hardware Compatibility Publisher

        Published Name:     oem9.inf
        Original Name:      rt640x64.inf
        Provider Name:      Realtek
        Class Name:         Net
        Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}
        Driver Version:     03/01/2022 10.50.0.0
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        Published Name:     oem11.inf
        Original Name:      rt640x64.inf
        Provider Name:      Realtek
        Class Name:         Net
        Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}
        Driver Version:     08/01/2023 10.68.0.0
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher
        """;

    /// <summary>
    /// The handler picks its answer by substring, so a call that matches none of them gets exit
    /// code 0 and empty output.
    /// </summary>
    private static FakeProcessRunner Runner() => new()
    {
        Handler = (_, args) => args.Contains("/enum-drivers") ? (0, EnumDrivers)
            // oem9 (older Realtek) is still used by a device; oem3 (older NVIDIA) is not.
            : args.Contains("Win32_PnPSignedDriver") ? (0, """{"InUse":["oem7.inf","oem9.inf"],"Sizes":{"oem3.inf":1048576,"oem9.inf":2048}}""")
            : args.Contains("/delete-driver oem3.inf") ? (0, "Driver package deleted successfully.")
            : args.Contains("/delete-driver oem11.inf") ? (1, "Failed to delete driver package: One or more devices are presently installed using the specified INF.")
            : (0, string.Empty),
    };

    [Fact]
    public async Task ScanReadsEveryPackageInAnyLanguageAndOnlyUnusedOlderOnesAreObsolete()
    {
        var drivers = await new DriverManagerService(Runner()).EnumDriversAsync();

        // Packages come back in the order of the enumeration output, whichever language each block
        // uses.
        Assert.Equal(["oem3.inf", "oem7.inf", "oem9.inf", "oem11.inf"], drivers.Select(d => d.DriverId));
        // The Spanish block's fields are read the same way as the English ones. Its date is read
        // month first, and it is active because oem7 appears in the InUse list.
        var spanish = drivers[1];
        Assert.Equal(("nvlddmkm.inf", "NVIDIA", "Adaptadores de pantalla", "31.0.15.5222"), (spanish.OriginalName, spanish.ProviderName, spanish.ClassName, spanish.Version));
        Assert.Equal(new DateTime(2024, 5, 2), spanish.DriverDate);
        Assert.True(spanish.IsActive);
        // The size comes from the Sizes map in the in-use JSON.
        Assert.Equal(1048576, drivers[0].SizeBytes);
        // Only oem3 is obsolete: it is older than oem7 and not in use. oem9 is older than oem11
        // but still in use, and oem7 and oem11 are the newest of their pairs.
        Assert.Equal(["oem3.inf"], drivers.Where(d => d.IsObsolete).Select(d => d.DriverId));
    }

    [Fact]
    public async Task PurgeRunsPnputilElevatedOnlyForPublishedNamesAndReportsFailures()
    {
        var runner = Runner();
        var service = new DriverManagerService(runner);
        // The scan runs first; the freed size asserted below equals the size the scan read for
        // oem3.
        await service.EnumDriversAsync();

        // The third name is not a published oem name and contains shell characters. It is expected
        // to be refused with its own error, without running pnputil.
        var result = await service.DeleteObsoleteDriversAsync(["oem3.inf", "oem11.inf", "x.inf & del"], force: true);

        Assert.Equal(1, result.RemovedCount);
        Assert.Equal(1048576, result.FreedSizeBytes);
        Assert.False(result.Success);
        Assert.Contains("presently installed", result.Errors[0]);
        Assert.StartsWith("x.inf & del:", result.Errors[1]);
        var deletes = runner.Calls.Where(c => c.Arguments.Contains("/delete-driver")).ToList();
        // Only oem3 and oem11 reach pnputil, one delete call each.
        Assert.Equal(2, deletes.Count);
        // With force set, each delete runs elevated and ends in /force.
        Assert.All(deletes, c => Assert.True(c.Elevated && c.Arguments.EndsWith("/force")));
    }

    [Fact]
    public async Task UpdatesComeFromWindowsUpdateAndInstallSummarizesTheOutcome()
    {
        // The install script is matched first, so a script containing both the installer text and
        // the session text gets the install answer.
        var runner = new FakeProcessRunner { Handler = (_, script) =>
            script.Contains("CreateUpdateInstaller") ? (0, """{"Installed":["NVIDIA - Display - 31.0.15.5222"],"Failed":1,"Reboot":true}""")
            : script.Contains("Microsoft.Update.Session") ? (0, """{"Title":"NVIDIA - Display - 31.0.15.5222","DeviceName":"NVIDIA GeForce RTX 3070","Version":"2024-05-02","Url":null}""")
            : (0, string.Empty) };
        var service = new DriverManagerService(runner);

        var update = Assert.Single(await service.CheckDriverUpdatesAsync());
        // The device name and version come from the JSON, and the source is always Windows Update.
        Assert.Equal(("NVIDIA GeForce RTX 3070", "Windows Update", "2024-05-02"), (update.DeviceName, update.UpdateSource, update.AvailableVersion));

        var summary = await service.InstallDriverUpdatesAsync();
        // One title installed, one failure and a reboot needed, all taken from the install JSON.
        Assert.Equal((1, 1, true), (summary.InstalledCount, summary.FailedCount, summary.RequiresReboot));
        // The install, the last call made, runs elevated.
        Assert.True(runner.Calls[^1].Elevated);
    }
}
