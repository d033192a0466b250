/*
 * Builds the list of storage drives with their health, SMART data, temperature and wear. A scan
 * asks smartctl for device names, drops any that fail DevicePathRegex, reads each one with
 * smartctl -x --json, and folds the exit-code health into the parsed health through
 * SmartctlExitCode. If no drive yields a known health or any SMART attributes, the service
 * switches to PowerShell Get-PhysicalDisk. Those disks get temperature and wear from
 * LibreHardwareMonitor sensors, matched by name. Detail lookups try smartctl for one path before
 * the native list, and the lifespan estimate is derived from those details.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Measurements;
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware;

namespace JaldeZo.Services.Storage;

public sealed partial class StorageAnalyzerService : IStorageAnalyzerService
{
    /// <summary>
    /// Runs both smartctl and PowerShell; the constructor rejects null.
    /// </summary>
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Optional; when null, drives found by the native fallback carry no temperature or wear.
    /// </summary>
    private readonly IHardwareMonitorSession? _hardwareSession;

    public StorageAnalyzerService(IProcessRunner processRunner, IHardwareMonitorSession? hardwareSession = null)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _hardwareSession = hardwareSession;
    }

    // Only plain device identifiers may reach smartctl as a device argument, so a name
    // such as "-dtest" can never be taken as an option.
    [GeneratedRegex(@"^(/dev/\w+|\\\\\.\\PhysicalDrive\d+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex DevicePathRegex();

    /// <summary>
    /// Null or empty gives false; \z rejects a trailing newline, so "/dev/sda" and
    /// "\\.\PhysicalDrive0" pass while "-dtest" or "/dev/sda\n" do not.
    /// </summary>
    internal static bool IsValidDevicePath(string? devicePath)
        => !string.IsNullOrEmpty(devicePath) && DevicePathRegex().IsMatch(devicePath);

    /// <summary>
    /// Each drive is read one after another, so a scan can take up to 10 s plus 15 s per device.
    /// </summary>
    public async Task<IReadOnlyList<StorageDriveInfo>> ScanAllDrivesAsync(CancellationToken cancellationToken = default)
    {
        // Ask smartctl for the real device list.
        var scanResult = await _processRunner.RunAsync("smartctl.exe", "--scan --json", TimeSpan.FromSeconds(10), false, cancellationToken).ConfigureAwait(false);

        var drives = new List<StorageDriveInfo>();
        // Scan output is parsed only when the exit code is not a command failure and stdout has
        // text; otherwise the list stays empty and the native fallback decides.
        if (!SmartctlExitCode.CommandFailed(scanResult.ExitCode) && !string.IsNullOrWhiteSpace(scanResult.StandardOutput))
        {
            foreach (var devicePath in SmartDataParser.ParseScanOutput(scanResult.StandardOutput))
            {
                // Checked between devices so a long scan stops before starting the next smartctl
                // read.
                cancellationToken.ThrowIfCancellationRequested();

                // Names that could smuggle smartctl options are never passed as arguments
                // (see DevicePathRegex).
                if (!IsValidDevicePath(devicePath))
                {
                    System.Diagnostics.Trace.TraceWarning($"smartctl --scan devolvió un nombre de dispositivo no válido; se ignora: '{devicePath}'");
                    continue;
                }
                // Unreadable devices still get a placeholder entry, so every valid scanned name
                // appears in the result.
                drives.Add(await ReadDriveOrPlaceholderAsync(devicePath, cancellationToken).ConfigureAwait(false));
            }
        }

        // Si alguna unidad aportó datos útiles (salud conocida o atributos SMART) se devuelve
        // la lista de smartctl; si no, se recurre a Get-PhysicalDisk.
        if (drives.Any(d => d.HealthStatus != DriveHealthStatus.Unknown || d.SmartAttributes.Count > 0))
        {
            // At least one drive had useful data, so placeholders for the others are returned
            // alongside it rather than mixed with native results.
            return drives;
        }

        // If the native query also finds nothing, the smartctl list is returned even if it is
        // empty or holds only placeholders.
        var nativeDrives = await ScanDrivesViaNativeWindowsAsync(cancellationToken).ConfigureAwait(false);
        return nativeDrives.Count > 0 ? nativeDrives : drives;
    }

    // A failure on one device (timeout, unknown smartctl device type) or malformed smartctl
    // output must only make that drive unreadable.
    private async Task<StorageDriveInfo> ReadDriveOrPlaceholderAsync(string devicePath, CancellationToken cancellationToken)
    {
        // The filter lets cancellation propagate; every other exception becomes a placeholder
        // carrying its message.
        try
        {
            return await TryReadWithSmartctlAsync(devicePath, cancellationToken).ConfigureAwait(false)
                ?? UnreadablePlaceholder(devicePath, "smartctl no devolvió datos");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning($"No se pudo leer el disco '{devicePath}': {ex}");
            return UnreadablePlaceholder(devicePath, ex.Message);
        }
    }

    /// <summary>
    /// Health Unknown with no attributes, so a placeholder never counts as useful data in the scan
    /// check.
    /// </summary>
    private static StorageDriveInfo UnreadablePlaceholder(string devicePath, string reason) => new()
    {
        DevicePath = devicePath,
        Model = "No se pudo leer (" + reason + ")",
        SerialNumber = "Unknown",
        FirmwareVersion = "Unknown",
        DriveType = StorageType.Unknown,
        CapacityBytes = 0,
        SmartAttributes = Array.Empty<SmartAttribute>(),
        HealthStatus = DriveHealthStatus.Unknown,
    };

    /// <summary>
    /// Invalid names throw ArgumentException before any process starts.
    /// </summary>
    public async Task<StorageDriveInfo> GetDriveDetailsAsync(string devicePath, CancellationToken cancellationToken = default)
    {
        // Solo se admiten nombres simples de dispositivo (ver DevicePathRegex).
        if (!IsValidDevicePath(devicePath))
        {
            throw new ArgumentException($"Ruta de dispositivo no válida: '{devicePath}'. Se esperaba '/dev/xxx' o '\\\\.\\PhysicalDriveN'.", nameof(devicePath));
        }

        // Consulta directa smartctl por la ruta concreta (más rápido que escanear todas las unidades)
        var smartctlDrive = await TryReadWithSmartctlAsync(devicePath, cancellationToken).ConfigureAwait(false);
        if (smartctlDrive is not null)
        {
            // A smartctl result wins even when its fields are sparse; the native list is consulted
            // only when smartctl returned null.
            return smartctlDrive;
        }

        // The native query lists every physical disk, then keeps only the requested one.
        var drive = await ScanDrivesViaNativeWindowsAsync(cancellationToken).ConfigureAwait(false);

        // Only the exact device path is accepted, so another disk is never reported in its place.
        return drive.FirstOrDefault(d => d.DevicePath.Equals(devicePath, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"No storage device found matching '{devicePath}'.");
    }

    private async Task<StorageDriveInfo?> TryReadWithSmartctlAsync(string devicePath, CancellationToken cancellationToken)
    {
        // The path is quoted and already validated; a timeout or blank stdout yields null, while a
        // non-zero exit code with JSON output is still parsed.
        var result = await _processRunner.RunAsync("smartctl.exe", $"-x --json \"{devicePath}\"", TimeSpan.FromSeconds(15), false, cancellationToken).ConfigureAwait(false);
        if (result.TimedOut || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        // smartctl also reports SMART failure and error-log flags through its exit code;
        // decoded by SmartctlExitCode.
        try
        {
            var info = SmartDataParser.ParseDriveInfo(result.StandardOutput);
            var exitCodeHealth = SmartctlExitCode.MinimumHealth(result.ExitCode);
            // When the exit code implies no minimum health, the parsed info is returned unchanged;
            // otherwise a copy carries the health combined by SmartctlExitCode.Worse.
            return exitCodeHealth is null ? info : info with { HealthStatus = SmartctlExitCode.Worse(info.HealthStatus, exitCodeHealth.Value) };
        }
        catch (JsonException ex)
        {
            // A malformed document makes the drive unreadable instead of throwing.
            System.Diagnostics.Trace.TraceWarning($"JSON de smartctl no válido para '{devicePath}' (exit {result.ExitCode}): {ex}");
            return null;
        }
    }

    /// <summary>
    /// Errors from GetDriveDetailsAsync (invalid path, no matching device) propagate to the caller.
    /// </summary>
    public async Task<DriveLifespanEstimate> EstimateDriveLifespanAsync(string devicePath, CancellationToken cancellationToken = default)
    {
        var details = await GetDriveDetailsAsync(devicePath, cancellationToken);

        // Without a reported PercentageUsed the drive is assumed to have full life left.
        var remainingLife = 100;
        if (details.PercentageUsed.HasValue)
        {
            // PercentageUsed 30 gives 70; values above 100, such as 120, clamp to 0.
            remainingLife = Math.Max(0, 100 - details.PercentageUsed.Value);
        }

        // A missing total-bytes-written value is reported as 0, and TargetCapacityBytes is always
        // null.
        var tbw = details.TotalBytesWritten ?? 0L;

        string recommendation;
        // Under 10 is critical, 10 to 24 is a warning, 25 and up is normal; for example 70 is
        // normal and 20 is a warning.
        if (remainingLife < 10)
        {
            recommendation = "Desgaste crítico: Reemplazar el disco inmediatamente antes de sufrir pérdida de datos.";
        }
        else if (remainingLife < 25)
        {
            recommendation = "Advertencia: Se detecta un desgaste considerable. Planifique el reemplazo.";
        }
        else
        {
            recommendation = "La unidad opera dentro de los parámetros de vida útil normales.";
        }

        return new DriveLifespanEstimate(
            DevicePath: devicePath,
            EstimatedRemainingLifePercent: remainingLife,
            ProjectedTotalBytesWritten: tbw,
            TargetCapacityBytes: null,
            Recommendation: recommendation,
            Health: details.HealthStatus
        );
    }

    /// <summary>
    /// Produces entries with no serial, firmware or SMART attributes, only what Get-PhysicalDisk
    /// and the sensor map supply.
    /// </summary>
    private async Task<IReadOnlyList<StorageDriveInfo>> ScanDrivesViaNativeWindowsAsync(CancellationToken cancellationToken)
    {
        var script = "Get-PhysicalDisk | Select-Object DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus, OperationalStatus | ConvertTo-Json";

        var runResult = await _processRunner.RunPowerShellAsync(script, TimeSpan.FromSeconds(10), false, cancellationToken);
        var list = new List<StorageDriveInfo>();

        // A failed or silent PowerShell run returns an empty list before any sensor session is
        // opened.
        if (!runResult.IsSuccess || string.IsNullOrWhiteSpace(runResult.StandardOutput))
        {
            return list;
        }

        // Sensor metrics are collected once per scan and shared by every disk element.
        var lhmMetricsMap = await GetLhmDriveMetricsMapAsync(cancellationToken);

        try
        {
            using var doc = JsonDocument.Parse(runResult.StandardOutput);
            var root = doc.RootElement;

            // ConvertTo-Json writes a single object for one disk and an array for several; any
            // other root kind yields an empty list.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in root.EnumerateArray())
                {
                    list.Add(ParseNativeDiskElement(el, lhmMetricsMap));
                }
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                list.Add(ParseNativeDiskElement(root, lhmMetricsMap));
            }
        }
        catch (JsonException ex)
        {
            // Invalid JSON is logged, and the list is returned with whatever was added before the
            // error.
            System.Diagnostics.Trace.TraceWarning("Salida de Get-PhysicalDisk no es JSON válido: " + ex);
        }

        return list;
    }

    /// <summary>
    /// Keys are LibreHardwareMonitor hardware names, compared case-insensitively; values are
    /// temperature in Celsius and wear percent.
    /// </summary>
    private async Task<Dictionary<string, (float? TempC, int? Wear)>> GetLhmDriveMetricsMapAsync(CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, (float? TempC, int? Wear)>(StringComparer.OrdinalIgnoreCase);

        // Sensors are read only on Windows with a session present; otherwise the map is empty.
        if (_hardwareSession is null || !OperatingSystem.IsWindows())
        {
            return map;
        }

        try
        {
            return await _hardwareSession.ExecuteSessionAsync(comp =>
            {
                var localMap = new Dictionary<string, (float? TempC, int? Wear)>(StringComparer.OrdinalIgnoreCase);
                foreach (var unit in comp.Hardware)
                {
                    // Only storage units.
                    if (unit.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Storage)
                    {
                        continue;
                    }

                    // Refreshes the unit so the sensor values read next are current.
                    unit.Update();
                    var readings = new List<LhmSensorReading>();
                    foreach (var sensor in unit.Sensors)
                    {
                        readings.Add(new LhmSensorReading((int)sensor.SensorType, sensor.Name, sensor.Value));
                    }

                    var (tempC, wear) = SelectLhmDiskMetrics(readings);
                    // Units sharing a name overwrite each other, so the last one enumerated wins.
                    localMap[unit.Name] = (tempC, wear);
                }
                return localMap;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Sensor failures other than cancellation are logged and give an empty map, so disks
            // are still listed without metrics.
            System.Diagnostics.Trace.TraceWarning("No se pudieron leer sensores LibreHardwareMonitor: " + ex);
            return map;
        }
    }

    // Temperatura: la principal de la unidad, luego la de los sensores numerados y por último
    // cualquier otra; desgaste: Percentage Used o el complemento de Remaining Life.
    // LhmSensorReading (en vez de LibreHardwareMonitor.Hardware.ISensor) permite probar esta
    // selección sin el hardware.
    internal static (float? TempC, int? Wear) SelectLhmDiskMetrics(IEnumerable<LhmSensorReading> sensors)
    {
        // These match LibreHardwareMonitor's numeric SensorType values as stored in
        // LhmSensorReading.
        const int SensorTypeTemperature = 4;
        const int SensorTypeLevel = 10;

        float? tempUnidad = null;
        float? tempTermometro = null;
        float? tempOtra = null;
        int? wear = null;

        foreach (var sensor in sensors)
        {
            // Null, NaN and infinite readings are skipped before any classification.
            if (sensor.Value is not { } value || !float.IsFinite(value))
            {
                continue;
            }
            var name = sensor.Name;
            // Los umbrales (críticos/alarmas) no son lecturas de temperatura.
            if (SensorNameClassifier.IsThresholdPart(name))
            {
                continue;
            }

            if (sensor.SensorType == SensorTypeTemperature)
            {
                if (SensorNameClassifier.IsPrimaryDiskPart(name))
                {
                    // ??= keeps the first reading of each temperature category, so later sensors
                    // of the same kind are ignored.
                    tempUnidad ??= value;
                }
                else if (SensorNameClassifier.IsNumberedTemperaturePart(name))
                {
                    // Sensores numerados: solo si no hay temperatura principal.
                    tempTermometro ??= value;
                }
                else
                {
                    tempOtra ??= value;
                }
            }
            else if (sensor.SensorType == SensorTypeLevel)
            {
                // Wear uses plain assignment, so the last matching Level sensor wins; Remaining
                // Life 87.6 rounds to 88, giving wear 12, and 105 clamps to 0.
                if (name.Contains("Remaining Life", StringComparison.OrdinalIgnoreCase))
                {
                    wear = Math.Max(0, 100 - (int)Math.Round((double)value));
                }
                else if (name.Contains("Used", StringComparison.OrdinalIgnoreCase) &&
                         !name.Contains("Space", StringComparison.OrdinalIgnoreCase))
                {
                    // The "Space" exclusion keeps space-usage levels out of wear; a reading of 7.4
                    // becomes 7.
                    wear = (int)Math.Round((double)value);
                }
            }
        }

        // With a primary reading of 41 and a numbered one of 38, 41 is returned; 38 is used only
        // when no primary reading exists.
        return (tempUnidad ?? tempTermometro ?? tempOtra, wear);
    }

    internal static StorageDriveInfo ParseNativeDiskElement(
        JsonElement el,
        IReadOnlyDictionary<string, (float? TempC, int? Wear)> lhmMetrics)
    {
        // A missing DeviceId becomes "0", giving \\.\PhysicalDrive0, which is the form
        // GetDriveDetailsAsync compares against.
        var number = SmartJson.GetStringOrNull(el, "DeviceId") ?? "0";
        var friendlyName = SmartJson.GetStringOrNull(el, "FriendlyName") ?? "No disponible";
        var mediaType = SmartJson.GetStringOrNull(el, "MediaType") ?? "";
        var busType = SmartJson.GetStringOrNull(el, "BusType") ?? "";

        // Metrics are found by the friendly name, not by device number.
        var (tempC, wear) = FindLhmMetrics(friendlyName, lhmMetrics);

        return new StorageDriveInfo
        {
            DevicePath = @"\\.\PhysicalDrive" + number,
            Model = friendlyName,
            SerialNumber = "No disponible",
            FirmwareVersion = "No disponible",
            DriveType = ClassifyNativeDrive(busType, mediaType),
            CapacityBytes = SmartJson.GetInt64OrNull(el, "Size") ?? 0L,
            SmartAttributes = Array.Empty<SmartAttribute>(),
            HealthStatus = MapNativeHealth(SmartJson.GetStringOrNull(el, "HealthStatus")),
            TemperatureCelsius = tempC,
            PercentageUsed = wear,
        };
    }

    /// <summary>
    /// Trimmed and compared in lower case, so " Healthy " maps to Healthy; null or any other text
    /// maps to Unknown.
    /// </summary>
    internal static DriveHealthStatus MapNativeHealth(string? health) => health?.Trim().ToLowerInvariant() switch
    {
        "healthy" => DriveHealthStatus.Healthy,
        "warning" => DriveHealthStatus.Warning,
        "unhealthy" => DriveHealthStatus.Unhealthy,
        _ => DriveHealthStatus.Unknown,
    };

    /// <summary>
    /// The bus type takes priority: BusType "NVMe" with MediaType "SSD" gives Nvme; media without
    /// SSD or HDD gives Unknown.
    /// </summary>
    private static StorageType ClassifyNativeDrive(string busType, string mediaType)
    {
        if (busType.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
        {
            return StorageType.Nvme;
        }
        if (mediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase))
        {
            return StorageType.Ssd;
        }
        if (!mediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase))
        {
            return StorageType.Unknown;
        }
        return StorageType.Hdd;
    }

    /// <summary>
    /// Containment is checked in both directions, so a friendly name "Disk A" matches a sensor key
    /// "Disk A 1TB" and the reverse; the first match in dictionary order is used.
    /// </summary>
    private static (float? TempC, int? Wear) FindLhmMetrics(string friendlyName, IReadOnlyDictionary<string, (float? TempC, int? Wear)> metrics)
    {
        foreach (var kvp in metrics)
        {
            if (kvp.Key.Contains(friendlyName, StringComparison.OrdinalIgnoreCase) ||
                friendlyName.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Value;
            }
        }
        // No matching sensor name leaves both temperature and wear null.
        return (null, null);
    }
}
