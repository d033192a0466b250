/*
 * Checks how the storage analyzer turns smartctl JSON into drive records, using a fake process
 * runner that answers exact command lines with canned output. The first run of smartctl lists
 * devices, and each listed device is then queried on its own; the per-device exit code can only
 * lower the health that the SMART data gives. When every smartctl call fails, the service falls
 * back to a Get-PhysicalDisk query. Later lifespan requests are limited to the disks that fallback
 * scan reported.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Storage;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Storage;

public sealed class StorageAnalyzerServiceTests
{
    /// <summary>
    /// The third entry has no type and is not a device path, and the count of two asserted below
    /// shows it is not reported. Querying it would also hit the handler's throwing default.
    /// </summary>
    private const string Scan = """{"devices":[{"name":"/dev/sda","type":"sat"},{"name":"/dev/nvme0","type":"nvme"},{"name":"-d bad"}]}""";

    /// <summary>
    /// Rotation rate 0 over ATA is expected to come out as SsdSata. Total written is 1000 LBAs ×
    /// 512-byte blocks = 512,000 bytes. The expected PercentageUsed of 5 matches 100 minus the
    /// normalized Wear_Leveling_Count of 95.
    /// </summary>
    private const string SataSsd = """
        {"device":{"name":"/dev/sda","protocol":"ATA"},"model_name":"SSD 870","serial_number":"S1","firmware_version":"F1",
         "user_capacity":{"bytes":500107862016},"rotation_rate":0,"smart_status":{"passed":true},"logical_block_size":512,
         "ata_smart_attributes":{"table":[
           {"id":5,"name":"Reallocated_Sector_Ct","value":100,"worst":100,"thresh":10,"raw":{"value":3}},
           {"id":177,"name":"Wear_Leveling_Count","value":95,"worst":95,"thresh":0,"raw":{"value":40}},
           {"id":241,"name":"Total_LBAs_Written","value":99,"worst":99,"thresh":0,"raw":{"value":1000}}]},
         "power_on_time":{"hours":1200},"temperature":{"current":33}}
        """;

    /// <summary>
    /// NVMe data units are 1000 × 512 bytes each, so 20 units written gives 20 × 512,000 =
    /// 10,240,000 bytes. percentage_used, temperature and power_on_hours are expected to pass
    /// through unchanged.
    /// </summary>
    private const string Nvme = """
        {"device":{"name":"/dev/nvme0","protocol":"NVMe"},"model_name":"SN850","serial_number":"N1","firmware_version":"F2",
         "nvme_total_capacity":1000204886016,"smart_status":{"passed":true},
         "nvme_smart_health_information_log":{"critical_warning":0,"temperature":41,"available_spare":100,"available_spare_threshold":10,
           "percentage_used":3,"data_units_read":10,"data_units_written":20,"power_on_hours":500,"media_errors":0}}
        """;

    /// <summary>
    /// With healthy SMART data, exit code 64 gives Caution, 8 gives Critical and 2 leaves Healthy,
    /// so the exit code never improves the result.
    /// </summary>
    [Theory]
    [InlineData(0, DriveHealthStatus.Healthy)]
    [InlineData(64, DriveHealthStatus.Caution)]
    [InlineData(8, DriveHealthStatus.Critical)]
    [InlineData(2, DriveHealthStatus.Healthy)]
    public async Task Scan_ParsesSmartctlJson_AndExitBitsOnlyWorsenHealth(int nvmeExitCode, DriveHealthStatus nvmeHealth)
    {
        // The key is the file name and the arguments joined by a space, with device paths quoted.
        // Any command not listed throws, so an unexpected or malformed invocation fails the test.
        var runner = new FakeProcessRunner { Handler = (file, args) => $"{file} {args}" switch
        {
            "smartctl.exe --scan --json" => (0, Scan),
            "smartctl.exe -x --json \"/dev/sda\"" => (0, SataSsd),
            "smartctl.exe -x --json \"/dev/nvme0\"" => (nvmeExitCode, Nvme),
            var command => throw new InvalidOperationException(command)
        } };

        var drives = await new StorageAnalyzerService(runner).ScanAllDrivesAsync();

        Assert.Equal(2, drives.Count);
        // Results follow the order of the scan output, so index 0 is /dev/sda.
        var sata = drives[0];
        Assert.Equal(("/dev/sda", StorageType.SsdSata, DriveHealthStatus.Caution), (sata.DevicePath, sata.DriveType, sata.HealthStatus));
        // All three attribute rows are kept, whether or not their threshold is zero.
        Assert.Equal((500107862016L, 3, 5, 512_000L, 1200, 33f), (sata.CapacityBytes, sata.SmartAttributes.Count, sata.PercentageUsed, sata.TotalBytesWritten, sata.PowerOnHours, sata.TemperatureCelsius));
        var nvme = drives[1];
        Assert.Equal((StorageType.SsdNvme, nvmeHealth), (nvme.DriveType, nvme.HealthStatus));
        Assert.Equal((1000204886016L, 3, 10_240_000L, 500, 41f), (nvme.CapacityBytes, nvme.PercentageUsed, nvme.TotalBytesWritten, nvme.PowerOnHours, nvme.TemperatureCelsius));
    }

    [Fact]
    public async Task WithoutSmartctl_FallsBackToGetPhysicalDisk_AndNeverReportsAnotherDisk()
    {
        // Only the argument string is inspected. Every call that is not Get-PhysicalDisk, smartctl
        // included, returns exit code -1 with no output.
        var runner = new FakeProcessRunner { Handler = (_, command) => command.StartsWith("Get-PhysicalDisk")
            ? (0, """{"DeviceId":"1","FriendlyName":"ST2000","MediaType":"HDD","BusType":"SATA","Size":"2000398934016","HealthStatus":"Unhealthy"}""")
            : (-1, "") };
        var service = new StorageAnalyzerService(runner);

        var drive = Assert.Single(await service.ScanAllDrivesAsync());

        // DeviceId "1" becomes the PhysicalDrive1 path, the Size string is parsed into a long, and
        // Unhealthy maps to Failed.
        Assert.Equal((@"\\.\PhysicalDrive1", StorageType.Hdd, DriveHealthStatus.Failed, 2000398934016L), (drive.DevicePath, drive.DriveType, drive.HealthStatus, drive.CapacityBytes));
        // PhysicalDrive0 was never reported by the scan, so the service refuses to estimate it
        // instead of reading another disk.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.EstimateDriveLifespanAsync(@"\\.\PhysicalDrive0"));
    }
}
