/*
 * Tests SafetyNetService's restore point creation and listing against a fake registry and runner.
 * Creation first checks registry policy and protection state and validates the description. It
 * then runs an elevated PowerShell Checkpoint-Computer script and reads the sequence number from
 * its output. Listing parses the JSON that the runner returns.
 */
using JaldeZo.Core.Models;
using JaldeZo.SafetyNet;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.SafetyNet;

public sealed class SafetyNetServiceTests
{
    private const string SppKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
    private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";

    private readonly FakeRegistry _registry = new();
    private readonly FakeProcessRunner _runner = new();

    public SafetyNetServiceTests()
    {
        // System protection already on for the system drive (the drive falls back to C: off Windows).
        _registry.SetValue(SppKey, "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}", new[] { @"\\?\Volume{1}\:(C:)" });
    }

    [Theory]
    [InlineData(RestorePointType.ModifySettings, "MODIFY_SETTINGS")]
    [InlineData(RestorePointType.DriverInstall, "DEVICE_DRIVER_INSTALL")]
    public async Task CreatesRestorePointThroughElevatedCheckpointScript(RestorePointType type, string windowsType)
    {
        // The output has a leading line before the number; the sequence number 42 is taken from
        // the later line.
        _runner.Handler = (_, _) => (0, "Aviso\r\n42\r\n");
        var service = new SafetyNetService(_runner, _registry);

        // Surrounding spaces are trimmed from the description, and the parentheses are accepted
        // characters.
        RestorePointInfo point = await service.CreateRestorePointAsync("  Antes de optimizar (juegos)  ", type);

        Assert.Equal(42, point.SequenceNumber);
        Assert.Equal("Antes de optimizar (juegos)", point.Description);
        var call = Assert.Single(_runner.Calls);
        Assert.True(call.Elevated);
        // The description is single-quoted inside the script, and the enum value maps to the
        // Windows restore point type name.
        Assert.Contains("Checkpoint-Computer -Description 'Antes de optimizar (juegos)' -RestorePointType '" + windowsType + "'", call.Arguments);
    }

    [Fact]
    public async Task DescriptionOutsideTheWhitelistIsRefusedBeforeAnythingRuns()
    {
        var service = new SafetyNetService(_runner, _registry);

        // Text containing $( and other characters outside the allowed set throws ArgumentException
        // before the runner is called.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateRestorePointAsync("Antes de $(Remove-Item C:\\)"));
        Assert.Empty(_runner.Calls);
    }

    [Fact]
    public async Task GroupPolicyBlockStopsCreationAndUnverifiedPointFails()
    {
        var service = new SafetyNetService(_runner, _registry);
        // DisableSR set to 1 under the policy key blocks creation with InvalidOperationException,
        // and no process runs.
        _registry.SetValue(PolicyKey, "DisableSR", 1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateRestorePointAsync("Manual"));
        Assert.Empty(_runner.Calls);

        // Windows reports success but no sequence number comes back: no point is handed out.
        _registry.DeleteValue(PolicyKey, "DisableSR");
        // Exit code 0 with empty output yields no sequence number, so creation still throws.
        _runner.Handler = (_, _) => (0, string.Empty);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateRestorePointAsync("Manual"));
    }

    [Fact]
    public async Task ListsASingleRestorePointWithWmiDate()
    {
        // The runner returns a single JSON object rather than an array, and the listing must still
        // accept it as one point.
        _runner.Handler = (_, _) => (0,
            """{"SequenceNumber":7,"Description":"Antes de optimizar","CreationTime":"20240102030405.000000-000","RestorePointType":12}""");
        var service = new SafetyNetService(_runner, _registry);

        var point = Assert.Single(await service.ListRestorePointsAsync());

        Assert.Equal(7, point.SequenceNumber);
        // The WMI datetime's leading digits are read as year, month, day, hour, minute and second;
        // the fraction and offset change nothing here.
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), point.CreatedAt);
        // Type 12 maps to ModifySettings.
        Assert.Equal(RestorePointType.ModifySettings, point.Type);
    }
}
