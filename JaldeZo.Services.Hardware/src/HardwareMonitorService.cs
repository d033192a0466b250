/*
 * Gathers hardware telemetry. Sensor readings come from the injected monitoring session, which
 * runs ReadSensors over the sensor library's Computer, and the static description comes from a
 * PowerShell CIM query that ParseSnapshot turns into a snapshot. Snapshot, thermal and RAM-profile
 * requests each trigger a fresh sensor read, and GetRamProfileAsync also reruns the CIM query.
 * Each sensor read records whether a CPU temperature arrived. DiagnoseCpuSensors uses that flag
 * and, when it is false, combines privilege, registry and session state into a diagnosis. A
 * sensor-engine failure yields an empty list instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Measurements;
using JaldeZo.Core.Models;
using static JaldeZo.Services.Hardware.PowerShellJson;
using LibreHardwareMonitor.Hardware;
using CoreSensorType = JaldeZo.Core.Models.SensorType;
using LhmSensorType = LibreHardwareMonitor.Hardware.SensorType;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Telemetría de la pestaña Hardware. La instantánea estática (CPU, GPU, RAM, placa, BIOS, SO)
/// sale de CIM por PowerShell; la VRAM, del valor de 64 bits del registro de la clase de
/// pantalla con <see cref="GpuVramResolver"/>. Los sensores salen del motor de sensores a través
/// de <see cref="IHardwareMonitorSession"/>, con el nombre <c>"{hardware} - {sensor}"</c>; si el
/// motor no está disponible no hay lecturas y <see cref="DiagnoseCpuSensors"/> explica por qué.
/// </summary>
public sealed class HardwareMonitorService : IHardwareMonitorService, ISensorDriverDiagnostics
{
    /// <summary>
    /// The diagnosis checks whether this key exists. The memory-integrity setting counts as on only
    /// when its Enabled value equals 1.
    /// </summary>
    private const string PawnIoServiceKey = @"HKLM\SYSTEM\CurrentControlSet\Services\PawnIO";
    private const string MemoryIntegrityKey = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Errors are silenced, so missing classes leave null fields instead of stopping the output.
    /// VRAM is read from each adapter subkey that has the 64-bit memory size. A binary value is
    /// converted with BitConverter, and a numeric one is cast to long.
    /// </summary>
    private const string SnapshotScript = """
        $ErrorActionPreference = 'SilentlyContinue'
        $cpu = Get-CimInstance Win32_Processor | Select-Object -First 1 Name, NumberOfCores, NumberOfLogicalProcessors
        $gpu = @(Get-CimInstance Win32_VideoController | Select-Object Name, DriverVersion, AdapterRAM)
        $mem = @(Get-CimInstance Win32_PhysicalMemory | Select-Object Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType)
        $board = Get-CimInstance Win32_BaseBoard | Select-Object -First 1 Manufacturer, Product
        $bios = Get-CimInstance Win32_BIOS | Select-Object -First 1 Manufacturer, SMBIOSBIOSVersion, @{n='ReleaseDate';e={ if ($_.ReleaseDate) { $_.ReleaseDate.ToString('yyyy-MM-dd') } }}
        $os = Get-CimInstance Win32_OperatingSystem | Select-Object -First 1 Caption, BuildNumber, OSArchitecture, TotalVisibleMemorySize
        $vram = @(Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0*' |
            Where-Object { $_.'HardwareInformation.qwMemorySize' } |
            ForEach-Object { $v = $_.'HardwareInformation.qwMemorySize'; [pscustomobject]@{ Name = $_.DriverDesc; Bytes = $(if ($v -is [byte[]]) { [BitConverter]::ToInt64($v, 0) } else { [long]$v }) } })
        [pscustomobject]@{ Cpu = $cpu; Gpu = $gpu; Memory = $mem; Board = $board; Bios = $bios; Os = $os; Vram = $vram } | ConvertTo-Json -Depth 4 -Compress
        """;

    private readonly IHardwareMonitorSession _session;
    private readonly IProcessRunner _processRunner;
    private readonly IRegistryAccessor _registry;
    /// <summary>
    /// Volatile because each sensor read writes it and DiagnoseCpuSensors reads it, possibly from
    /// another thread.
    /// </summary>
    private volatile bool _cpuTemperatureSeen;

    public HardwareMonitorService(IHardwareMonitorSession session, IProcessRunner processRunner, IRegistryAccessor registry)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public async Task<HardwareSnapshot> GetHardwareSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Sensors are read first, and a failure there still lets the CIM query run. If the script
        // fails, an empty string is passed, which produces a snapshot of fallback values.
        var sensors = await GetSensorReadingsAsync(cancellationToken).ConfigureAwait(false);
        var result = await _processRunner.RunPowerShellAsync(SnapshotScript, SnapshotTimeout, false, cancellationToken).ConfigureAwait(false);
        var json = result.IsSuccess ? result.StandardOutput : string.Empty;
        return ParseSnapshot(json, sensors, DateTimeOffset.UtcNow);
    }

    public async Task<IReadOnlyList<SensorReading>> GetSensorReadingsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var readings = await _session.ExecuteSessionAsync(ReadSensors, cancellationToken).ConfigureAwait(false);
            // Only a temperature whose component is the Cpu hardware type name counts.
            // Temperatures from a GPU or board do not.
            _cpuTemperatureSeen = readings.Any(r => r.Type == CoreSensorType.Temperature && r.HardwareComponent == nameof(HardwareType.Cpu));
            return readings;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The session records why the engine is unavailable; DiagnoseCpuSensors reports it.
            _cpuTemperatureSeen = false;
            return Array.Empty<SensorReading>();
        }
    }

    public async Task<IReadOnlyList<ThermalAssessment>> GetThermalAssessmentsAsync(CancellationToken cancellationToken = default) =>
        ThermalTableBuilder.Build(await GetSensorReadingsAsync(cancellationToken).ConfigureAwait(false));

    public async Task<RamProfile> GetRamProfileAsync(CancellationToken cancellationToken = default) =>
        (await GetHardwareSnapshotAsync(cancellationToken).ConfigureAwait(false)).RamProfile;

    public async Task StartContinuousMonitoringAsync(TimeSpan interval, Action<IReadOnlyList<SensorReading>> onReadings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onReadings);
        try
        {
            // Each cycle reads and reports before waiting, so the first readings arrive at once.
            // Cancellation during the read or the delay ends the loop through the catch below. An
            // exception thrown by onReadings is not caught.
            while (!cancellationToken.IsCancellationRequested)
            {
                onReadings(await GetSensorReadingsAsync(cancellationToken).ConfigureAwait(false));
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Fin del seguimiento pedido por el llamador.
        }
    }

    public SensorDriverDiagnosis DiagnoseCpuSensors()
    {
        // After a CPU temperature has been seen, no diagnosis is needed. Otherwise, a registry
        // check that throws becomes null, and a session without status counts as available with no
        // failure text.
        if (_cpuTemperatureSeen) return SensorDriverDiagnosis.None;
        var status = _session as IHardwareMonitorSessionStatus;
        return SensorDriverAdvisor.Evaluate(new SensorEnvironment(
            OperatingSystem.IsWindows() ? Environment.IsPrivilegedProcess : null,
            ReadRegistry(() => _registry.KeyExists(PawnIoServiceKey)),
            ReadRegistry(() => Convert.ToInt32(_registry.GetValue(MemoryIntegrityKey, "Enabled") ?? 0, CultureInfo.InvariantCulture) == 1),
            status?.IsUnavailable ?? false,
            status?.LastFailure ?? string.Empty));
    }

    /// <summary>Builds the snapshot from the CIM script's JSON; missing parts keep their "unknown" defaults.</summary>
    internal static HardwareSnapshot ParseSnapshot(string json, IReadOnlyList<SensorReading> sensors, DateTimeOffset now)
    {
        // When parsing fails or the input is blank, root stays a default element, and every field
        // below takes its fallback.
        JsonElement root = default;
        JsonDocument? document = null;
        try
        {
            document = string.IsNullOrWhiteSpace(json) ? null : JsonDocument.Parse(json);
            root = document?.RootElement ?? default;
        }
        catch (JsonException)
        {
            // Salida no válida: instantánea con los valores "desconocido".
        }

        // using accepts a null document. The document is disposed only after the snapshot is
        // built, because the elements read below depend on it.
        using (document)
        {
            var cpu = Child(root, "Cpu");
            var board = Child(root, "Board");
            var bios = Child(root, "Bios");
            var os = Child(root, "Os");
            var gpus = Items(Child(root, "Gpu")).ToList();
            var gpu = GpuPrioritizer.SelectPrimaryGpu(gpus, g => Text(g, "Name"));
            var gpuName = Or(Text(gpu, "Name"), "No detectada");
            // VRAM comes from the registry entry whose DriverDesc exactly equals the chosen GPU
            // name. Without a match, Bytes reads as 0 and is passed as null, which leaves
            // AdapterRAM for the resolver.
            var vram = Items(Child(root, "Vram")).FirstOrDefault(v => Text(v, "Name") == gpuName);
            var modules = Items(Child(root, "Memory")).ToList();
            // Summing two 8,589,934,592-byte modules gives 17,179,869,184. When the sum is 0, the
            // total falls back to the OS visible memory (in KiB) times 1024, and
            // TotalRamIsInstalled records which source was used.
            var installed = modules.Sum(m => Number(m, "Capacity"));

            return new HardwareSnapshot
            {
                CpuName = Or(Text(cpu, "Name"), "Desconocido"),
                CpuCores = (int)Number(cpu, "NumberOfCores"),
                CpuThreads = (int)Number(cpu, "NumberOfLogicalProcessors"),
                GpuName = gpuName,
                GpuDriverVersion = Text(gpu, "DriverVersion"),
                GpuVramText = GpuVramResolver.ToText(GpuVramResolver.Resolve(NullIfZero(Number(vram, "Bytes")), NullIfZero(Number(gpu, "AdapterRAM")), now)),
                TotalRamBytes = installed > 0 ? installed : Number(os, "TotalVisibleMemorySize") * 1024,
                TotalRamIsInstalled = installed > 0,
                RamProfile = RamProfileOf(modules),
                Sensors = sensors,
                MotherboardManufacturer = Or(Text(board, "Manufacturer"), "Desconocido"),
                MotherboardModel = Or(Text(board, "Product"), "Desconocido"),
                BiosVendor = Or(Text(bios, "Manufacturer"), "Desconocido"),
                BiosVersion = Or(Text(bios, "SMBIOSBIOSVersion"), "N/D"),
                BiosReleaseDate = Text(bios, "ReleaseDate"),
                OsCaption = Or(Text(os, "Caption"), "Windows"),
                OsBuild = Text(os, "BuildNumber"),
                OsArchitecture = Or(Text(os, "OSArchitecture"), "64 bits"),
                CapturedAt = now.UtcDateTime,
            };
        }
    }

    // Configured speed is the current one, Speed the module's nominal rating; CIM gives no timings.
    private static RamProfile RamProfileOf(List<JsonElement> modules)
    {
        if (modules.Count == 0) return new RamProfile("N/D", 0, 0, "N/D", 0, "N/D", "N/D");
        // Speeds take the highest value across modules, while the type comes from the first module
        // only.
        var configured = (int)modules.Max(m => Number(m, "ConfiguredClockSpeed"));
        var nominal = (int)modules.Max(m => Number(m, "Speed"));
        var type = (int)Number(modules[0], "SMBIOSMemoryType") switch
        {
            24 => "DDR3",
            26 => "DDR4",
            30 => "LPDDR4",
            34 => "DDR5",
            35 => "LPDDR5",
            _ => "N/D",
        };
        // Channel count is the number of modules capped at 2. For example, four modules of type
        // code 26 rated 3200 give DDR4-3200 and Doble canal.
        var channels = Math.Min(modules.Count, 2);
        return new RamProfile($"{type}-{nominal}", configured, channels, channels == 2 ? "Doble canal" : "Un canal", 0, "N/D", type, nominal);
    }

    private static IReadOnlyList<SensorReading> ReadSensors(Computer computer)
    {
        var readings = new List<SensorReading>();
        var now = DateTime.UtcNow;
        // Every reading in one pass gets the same UTC time.
        foreach (var hardware in computer.Hardware) Collect(hardware, readings, now);
        return readings;
    }

    private static void Collect(IHardware hardware, List<SensorReading> readings, DateTime now)
    {
        // Update refreshes values before they are read. Sensors of unmapped kinds, or with no
        // current value, are skipped.
        hardware.Update();
        foreach (var sensor in hardware.Sensors)
        {
            if (ToCoreType(sensor.SensorType) is not { } type || sensor.Value is not { } value) continue;
            // HardwareComponent holds the type name, such as Cpu, which GetSensorReadingsAsync
            // compares against.
            readings.Add(new SensorReading($"{hardware.Name} - {sensor.Name}", type, value, sensor.Min, sensor.Max,
                UnitOf(type), hardware.HardwareType.ToString(), now));
        }
        foreach (var sub in hardware.SubHardware) Collect(sub, readings, now);
    }

    /// <summary>
    /// Six library sensor kinds are kept; all other kinds map to null and are dropped.
    /// </summary>
    private static CoreSensorType? ToCoreType(LhmSensorType type) => type switch
    {
        LhmSensorType.Temperature => CoreSensorType.Temperature,
        LhmSensorType.Voltage => CoreSensorType.Voltage,
        LhmSensorType.Fan => CoreSensorType.FanSpeed,
        LhmSensorType.Clock => CoreSensorType.ClockFrequency,
        LhmSensorType.Load => CoreSensorType.Load,
        LhmSensorType.Power => CoreSensorType.Power,
        _ => null,
    };

    /// <summary>
    /// Power, the only mapped kind not listed, gets W.
    /// </summary>
    private static string UnitOf(CoreSensorType type) => type switch
    {
        CoreSensorType.Temperature => "°C",
        CoreSensorType.Voltage => "V",
        CoreSensorType.FanSpeed => "RPM",
        CoreSensorType.ClockFrequency => "MHz",
        CoreSensorType.Load => "%",
        _ => "W",
    };

    /// <summary>
    /// Any failure other than out-of-memory becomes null, so one unreadable key does not stop the
    /// diagnosis.
    /// </summary>
    private static bool? ReadRegistry(Func<bool> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null; // no comprobado
        }
    }

    private static long Number(JsonElement element, string name)
    {
        var value = Child(element, name);
        // Accepts an integer number or a string of digits. A fraction, a missing property or any
        // other kind gives 0.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number
            : value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number
            : 0;
    }

    private static long? NullIfZero(long value) => value > 0 ? value : null;

    /// <summary>
    /// Only an empty string falls back; whitespace is kept.
    /// </summary>
    private static string Or(string value, string fallback) => value.Length > 0 ? value : fallback;
}
