/*
 * Checks HardwareMonitorService and ThermalTableBuilder. Named temperature readings become one row
 * per component, judged against that component's own warning and critical readings or against a
 * default ceiling. When its HardwareMonitorSession cannot read sensors, the service returns empty
 * lists and a diagnosis. GetHardwareSnapshotAsync parses the JSON that the process runner returns
 * for the CIM script. Each test builds its own session and runner, so no state carries over
 * between tests.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Hardware;

public sealed class HardwareMonitorServiceTests
{
    /// <summary>
    /// One fixed UTC timestamp is shared by every reading, so readings differ only by name and
    /// value.
    /// </summary>
    private static readonly DateTime Stamp = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every call gives the same unit, category string and timestamp, so the builder can tell
    /// devices apart only by the reading names.
    /// </summary>
    private static SensorReading Temp(string name, float value) =>
        new(name, SensorType.Temperature, value, null, null, "°C", "Storage", Stamp);

    [Fact]
    public void ThermalTableJudgesEachDeviceAgainstItsOwnThresholds()
    {
        // The disk reads 72 °C, between its warning at 70 and its critical at 80. The CPU package
        // has no threshold readings of its own, so it falls back to the default ceiling.
        var table = ThermalTableBuilder.Build(
        [
            Temp("Samsung SSD 980 - Composite Temperature", 72),
            Temp("Samsung SSD 980 - Warning Composite Temperature", 70),
            Temp("Samsung SSD 980 - Critical Composite Temperature", 80),
            Temp("Intel Core i7 - CPU Package", 95),
            Temp("Intel Core i7 - Core #1", 55),
        ]);

        // Assert.Single proves the warning and critical readings are folded into the composite row
        // instead of getting rows of their own.
        var disk = Assert.Single(table, t => t.ComponentName.StartsWith("Samsung"));
        Assert.Equal((80f, ThermalStatus.Hot), (disk.MaxSafeTempCelsius, disk.Status));
        var package = Assert.Single(table, t => t.ComponentName.EndsWith("Package"));
        // 95 °C against the default ceiling is expected to be Critical, while 55 °C on core #1
        // stays Normal.
        Assert.Equal((ThermalAssessor.DefaultMaxSafeCelsius, ThermalStatus.Critical), (package.MaxSafeTempCelsius, package.Status));
        Assert.Equal(ThermalStatus.Normal, Assert.Single(table, t => t.ComponentName.EndsWith("#1")).Status);
    }

    [Fact]
    public async Task WithTheSensorStandInThereAreNoReadingsAndTheDiagnosisSaysWhy()
    {
        // In the test environment the session cannot open its sensors. It records this in
        // IsUnavailable and LastFailure, and the service answers with empty lists instead of
        // throwing.
        using var session = new HardwareMonitorSession();
        var service = new HardwareMonitorService(session, new FakeProcessRunner(), new FakeRegistry());

        Assert.Empty(await service.GetSensorReadingsAsync());
        Assert.Empty(await service.GetThermalAssessmentsAsync());
        Assert.True(session.IsUnavailable);
        var diagnosis = service.DiagnoseCpuSensors();
        Assert.True(diagnosis.HasProblem);
        // The diagnosis must carry the session's own failure text, so the cause is shown and not
        // only the fact that something failed.
        Assert.Contains(session.LastFailure!, diagnosis.Message);
    }

    [Fact]
    public async Task SnapshotComesFromTheCimScript()
    {
        // Only a script that queries Win32_Processor gets the JSON. Every other script gets exit
        // code 0 and empty output.
        var runner = new FakeProcessRunner { Handler = (_, script) => script.Contains("Win32_Processor") ? (0, """
            {"Cpu":{"Name":"AMD Ryzen 7 5800X","NumberOfCores":8,"NumberOfLogicalProcessors":16},
             "Gpu":[{"Name":"Microsoft Basic Display Adapter","DriverVersion":"10.0","AdapterRAM":0},
                    {"Name":"NVIDIA GeForce RTX 3070","DriverVersion":"31.0.15.5222","AdapterRAM":4293918720}],
             "Memory":[{"Capacity":17179869184,"Speed":3600,"ConfiguredClockSpeed":3200,"SMBIOSMemoryType":26},
                       {"Capacity":17179869184,"Speed":3600,"ConfiguredClockSpeed":3200,"SMBIOSMemoryType":26}],
             "Board":{"Manufacturer":"ASUS","Product":"TUF B550"},"Bios":{"Manufacturer":"AMI","SMBIOSBIOSVersion":"2803","ReleaseDate":"2022-04-27"},
             "Os":{"Caption":"Windows 11 Pro","BuildNumber":"22631","OSArchitecture":"64 bits","TotalVisibleMemorySize":33476000},
             "Vram":{"Name":"NVIDIA GeForce RTX 3070","Bytes":8589934592}}
            """) : (0, string.Empty) };
        using var session = new HardwareMonitorSession();

        var snapshot = await new HardwareMonitorService(session, runner, new FakeRegistry()).GetHardwareSnapshotAsync();

        Assert.Equal(("AMD Ryzen 7 5800X", 8, 16), (snapshot.CpuName, snapshot.CpuCores, snapshot.CpuThreads));
        // The basic display adapter is passed over for the discrete card. The VRAM text follows
        // the Vram entry's 8589934592 bytes (8 × 2^30), not that card's AdapterRAM.
        Assert.Equal(("NVIDIA GeForce RTX 3070", "8 GiB"), (snapshot.GpuName, snapshot.GpuVramText));
        // Two modules of 17179869184 bytes sum to 34359738368. That total is flagged as installed
        // memory, not the operating system's visible size.
        Assert.Equal((34359738368L, true), (snapshot.TotalRamBytes, snapshot.TotalRamIsInstalled));
        // Frequency comes from ConfiguredClockSpeed (3200) and the nominal rate from Speed (3600).
        // Two modules give two channels.
        Assert.Equal((3200, 3600, "DDR4", 2), (snapshot.RamProfile.FrequencyMHz, snapshot.RamProfile.NominalMHz, snapshot.RamProfile.MemoryType, snapshot.RamProfile.Channels));
        Assert.Equal(("ASUS", "2803", "22631"), (snapshot.MotherboardManufacturer, snapshot.BiosVersion, snapshot.OsBuild));
    }
}
