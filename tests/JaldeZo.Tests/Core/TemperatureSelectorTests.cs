using JaldeZo.Core.Measurements;
using JaldeZo.Core.Models;

namespace JaldeZo.Tests.Core;

/// <summary>
/// Checks how TemperatureSelector picks one CPU or GPU reading from a mixed sensor list, and which
/// readings it marks Suspect or NotAvailable.
/// </summary>
public sealed class TemperatureSelectorTests
{
    private static readonly DateTime Stamp = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Now equals every reading's stamp, so readings are zero seconds old against the ten-second
    /// window each call passes.
    /// </summary>
    private static readonly DateTimeOffset Now = new(Stamp);

    /// <summary>
    /// Builds a temperature reading with no Min or Max; the default hardware name is a processor's.
    /// </summary>
    private static SensorReading Temp(string name, float value, string hardware = "Intel Core i7") =>
        new(name, SensorType.Temperature, value, null, null, "°C", hardware, Stamp);

    [Fact]
    public void CpuPackageWinsOverCores()
    {
        // The package reading of 65 wins although a core reads 70. The graphics hardware's reading
        // is left out.
        var result = TemperatureSelector.SelectCpu(
            [Temp("Core #1", 70), Temp("CPU Package", 65), Temp("GPU Core", 50, "NVIDIA GeForce")], Now, TimeSpan.FromSeconds(10));

        Assert.Equal(MeasurementStatus.Ok, result.Status);
        Assert.Equal(65, result.Value, 1);
    }

    [Fact]
    public void TctlAloneIsSuspectAndZerosAreNotReadings()
    {
        // When a Tctl sensor is the only reading, it is expected to be marked Suspect rather than
        // Ok.
        var tctl = TemperatureSelector.SelectCpu([Temp("Core (Tctl)", 80, "AMD Ryzen 7")], Now, TimeSpan.FromSeconds(10));
        // A value of exactly 0 is expected as NotAvailable, not as a temperature.
        var zero = TemperatureSelector.SelectCpu([Temp("CPU Package", 0)], Now, TimeSpan.FromSeconds(10));

        Assert.Equal(MeasurementStatus.Suspect, tctl.Status);
        Assert.Equal(MeasurementStatus.NotAvailable, zero.Status);
    }

    [Fact]
    public void GpuHotSpotIsNotTakenForTheCore()
    {
        // A hot-spot reading on its own gives NotAvailable, and the reason text names the hot
        // spot.
        var result = TemperatureSelector.SelectGpu([Temp("GPU Hot Spot", 90, "NVIDIA GeForce")], Now, TimeSpan.FromSeconds(10));

        Assert.Equal(MeasurementStatus.NotAvailable, result.Status);
        Assert.Contains("punto caliente", result.Reason);
    }
}
