/*
 * Reads smartctl JSON. Scan output becomes a list of device names, and per-drive output becomes a
 * StorageDriveInfo. ParseDriveInfo fills the fields shared by all drives, then branches on whether
 * an NVMe health log object is present: WithNvme reads that log, while WithAta parses the ATA
 * attribute table. Both hand the smart_status passed flag, which is null when absent, to
 * DriveHealthCalculator for the health verdict. Missing values fall back to "Unknown", 0 or null.
 * Child returns a default element for absent properties, so nested lookups chain without checks.
 */
using System.Diagnostics;
using System.Text.Json;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Convierte la salida JSON de smartctl (<c>--scan --json</c> y <c>-x --json</c>) en el modelo
/// de unidad. La salud se decide en <see cref="DriveHealthCalculator"/>.
/// </summary>
internal static class SmartDataParser
{
    /// <summary>Atributo ATA con el total de LBAs escritas.</summary>
    private const byte TotalLbasWrittenId = 241;

    /// <summary>Una unidad de datos NVMe son 1000 sectores de 512 bytes.</summary>
    private const long NvmeDataUnitBytes = 512_000;

    /// <summary>
    /// Nombres de <c>devices[].name</c>. Una salida que no es JSON no aporta dispositivos, de modo
    /// que el análisis pasa a Get-PhysicalDisk.
    /// </summary>
    public static IEnumerable<string> ParseScanOutput(string json)
    {
        // The list is built before parsing, so a failed parse still returns an empty sequence
        // rather than throwing.
        var names = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("devices", out var devices)
                && devices.ValueKind == JsonValueKind.Array)
            {
                // Entries with a missing, empty or whitespace name are dropped; the rest keep
                // smartctl's order.
                names.AddRange(devices.EnumerateArray()
                    .Select(d => SmartJson.GetStringOrNull(d, "name"))
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!));
            }
        }
        catch (JsonException ex)
        {
            Trace.TraceWarning("Salida de smartctl --scan no es JSON válido: " + ex.Message);
        }

        return names;
    }

    /// <summary>
    /// Lee una unidad de <c>smartctl -x --json</c>. Lanza <see cref="JsonException"/> si el
    /// documento no es un objeto JSON.
    /// </summary>
    public static StorageDriveInfo ParseDriveInfo(string json)
    {
        // Unlike the scan parser, malformed JSON here is not caught and reaches the caller.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("La salida de smartctl no es un objeto JSON.");
        }

        var device = Child(root, "device");
        var protocol = SmartJson.GetStringOrNull(device, "protocol") ?? string.Empty;
        // Only a real JSON boolean counts. A missing smart_status, or "passed" given as a string
        // or number, leaves this null.
        var passed = Child(root, "smart_status") is { ValueKind: JsonValueKind.Object } status
            && status.TryGetProperty("passed", out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? p.GetBoolean()
                : (bool?)null;

        // SmartAttributes and HealthStatus are placeholders here and are replaced by WithNvme or
        // WithAta.
        var info = new StorageDriveInfo
        {
            DevicePath = SmartJson.GetStringOrNull(device, "name") ?? string.Empty,
            Model = SmartJson.GetStringOrNull(root, "model_name") ?? "Unknown",
            SerialNumber = SmartJson.GetStringOrNull(root, "serial_number") ?? "Unknown",
            FirmwareVersion = SmartJson.GetStringOrNull(root, "firmware_version") ?? "Unknown",
            DriveType = Classify(protocol, SmartJson.GetInt64OrNull(root, "rotation_rate")),
            CapacityBytes = SmartJson.GetInt64OrNull(Child(root, "user_capacity"), "bytes")
                ?? SmartJson.GetInt64OrNull(root, "nvme_total_capacity") ?? 0L,
            SmartAttributes = Array.Empty<SmartAttribute>(),
            HealthStatus = DriveHealthStatus.Unknown,
            TemperatureCelsius = SmartJson.GetInt64OrNull(Child(root, "temperature"), "current"),
            PowerOnHours = (int?)SmartJson.GetInt64OrNull(Child(root, "power_on_time"), "hours"),
        };

        // The branch depends on the log object, not the protocol, so an NVMe-classified drive
        // without that log goes through the ATA path.
        var nvme = Child(root, "nvme_smart_health_information_log");
        return nvme.ValueKind == JsonValueKind.Object ? WithNvme(info, nvme, passed) : WithAta(info, root, passed);
    }

    private static StorageDriveInfo WithNvme(StorageDriveInfo info, JsonElement log, bool? passed)
    {
        // Absent health-log fields read as 0 for the calculator's inputs.
        int Field(string name) => (int)(SmartJson.GetInt64OrNull(log, name) ?? 0);
        var percentageUsed = Field("percentage_used");
        var mediaErrors = SmartJson.GetInt64OrNull(log, "media_errors") ?? 0;

        // A missing data_units counter stays null through the multiplication. 1,000 units gives
        // 512,000,000 bytes. Temperature and power-on hours from the top level take precedence
        // over the log's own values.
        return info with
        {
            HealthStatus = DriveHealthCalculator.EvaluateNvmeHealth(
                passed, Field("critical_warning"), Field("available_spare"), Field("available_spare_threshold"), percentageUsed, mediaErrors),
            PercentageUsed = percentageUsed,
            TotalBytesWritten = SmartJson.GetInt64OrNull(log, "data_units_written") * NvmeDataUnitBytes,
            TotalBytesRead = SmartJson.GetInt64OrNull(log, "data_units_read") * NvmeDataUnitBytes,
            TemperatureCelsius = info.TemperatureCelsius ?? SmartJson.GetInt64OrNull(log, "temperature"),
            PowerOnHours = info.PowerOnHours ?? (int?)SmartJson.GetInt64OrNull(log, "power_on_hours"),
        };
    }

    private static StorageDriveInfo WithAta(StorageDriveInfo info, JsonElement root, bool? passed)
    {
        var ata = ParseAta(root);
        // Desgaste de SSD SATA: el valor normalizado de 177/233 baja desde 100 al gastarse.
        var wear = ata.Attributes.FirstOrDefault(a => a.Id is DriveHealthCalculator.WearLevelingCountId or DriveHealthCalculator.MediaWearoutIndicatorId);

        // Wear is only derived for SATA SSDs that report attribute 177 or 233. A normalized value
        // of 92 gives 8 % used; a value above 100 clamps to 0.
        return info with
        {
            SmartAttributes = ata.Attributes,
            HealthStatus = DriveHealthCalculator.EvaluateAtaHealth(passed, ata.Attributes),
            PowerOnHours = info.PowerOnHours ?? ata.PowerOnHours,
            TotalBytesWritten = ata.BytesWritten,
            PercentageUsed = info.DriveType == StorageType.SsdSata && wear is not null ? Math.Clamp(100 - wear.CurrentValue, 0, 100) : null,
        };
    }

    private static AtaParseResult ParseAta(JsonElement root)
    {
        var attributes = new List<SmartAttribute>();
        // When ata_smart_attributes is absent, both Child calls yield a default element, the
        // pattern fails, and no attributes are produced.
        if (Child(Child(root, "ata_smart_attributes"), "table") is { ValueKind: JsonValueKind.Array } table)
        {
            foreach (var row in table.EnumerateArray())
            {
                // Rows with no id or an id outside 1–255 are skipped, so the later byte cast never
                // truncates.
                if (SmartJson.GetInt64OrNull(row, "id") is not { } id || id is < 1 or > 255)
                {
                    continue;
                }

                int current = (int)(SmartJson.GetInt64OrNull(row, "value") ?? 0);
                int threshold = (int)(SmartJson.GetInt64OrNull(row, "thresh") ?? 0);
                var whenFailed = SmartJson.GetStringOrNull(row, "when_failed");
                // For example, value 5 with thresh 10 is Failed. A threshold of 0 never fails on
                // value alone, and when_failed "past" only warns.
                var status = whenFailed == "now" || (threshold > 0 && current <= threshold) ? SmartAttributeStatus.Failed
                    : whenFailed == "past" ? SmartAttributeStatus.Warning
                    : SmartAttributeStatus.Ok;

                attributes.Add(new SmartAttribute(
                    (byte)id,
                    SmartJson.GetStringOrNull(row, "name") ?? $"Atributo {id}",
                    current,
                    (int)(SmartJson.GetInt64OrNull(row, "worst") ?? 0),
                    threshold,
                    SmartJson.GetInt64OrNull(Child(row, "raw"), "value") ?? 0,
                    status));
            }
        }

        var powerOn = (int?)SmartJson.GetInt64OrNull(Child(root, "power_on_time"), "hours");
        // 512-byte sectors are assumed when smartctl gives no logical block size.
        var sectorSize = SmartJson.GetInt64OrNull(root, "logical_block_size") ?? 512;
        // A raw value of 1,000,000 LBAs with 512-byte sectors gives 512,000,000 bytes; without
        // attribute 241 this stays null.
        long? written = attributes.FirstOrDefault(a => a.Id == TotalLbasWrittenId) is { } lbas ? lbas.RawValue * sectorSize : null;
        return new AtaParseResult(attributes, powerOn, written);
    }

    /// <summary>
    /// NVMe por protocolo; en ATA/SCSI, una velocidad de rotación 0 indica SSD y una positiva HDD.
    /// </summary>
    private static StorageType Classify(string protocol, long? rotationRate)
    {
        if (protocol.Equals("NVMe", StringComparison.OrdinalIgnoreCase))
        {
            return StorageType.SsdNvme;
        }

        // A missing rotation rate, or a negative one, gives Unknown.
        return rotationRate switch
        {
            0 => StorageType.SsdSata,
            > 0 => StorageType.Hdd,
            _ => StorageType.Unknown
        };
    }

    private static JsonElement Child(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child) ? child : default;
}
