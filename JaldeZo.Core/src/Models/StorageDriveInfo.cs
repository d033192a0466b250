namespace JaldeZo.Core.Models;

/// <summary>
/// Represents detailed health and information about a storage drive.
/// </summary>
public record StorageDriveInfo
{
    /// <summary>
    /// Gets the device path or identifier assigned by Windows.
    /// </summary>
    public required string DevicePath { get; init; }

    /// <summary>
    /// Gets the model name of the storage drive.
    /// </summary>
    public required string Model { get; init; }

    /// <summary>
    /// Gets the serial number of the drive.
    /// </summary>
    public required string SerialNumber { get; init; }

    /// <summary>
    /// Gets the firmware version of the drive controller.
    /// </summary>
    public required string FirmwareVersion { get; init; }

    /// <summary>
    /// Gets the type of drive (NVMe M.2, SATA SSD, or HDD).
    /// </summary>
    public required StorageType DriveType { get; init; }

    /// <summary>
    /// Gets the total capacity in bytes.
    /// </summary>
    public required long CapacityBytes { get; init; }

    /// <summary>
    /// Gets the list of S.M.A.R.T. attributes retrieved from the drive.
    /// </summary>
    public required IReadOnlyList<SmartAttribute> SmartAttributes { get; init; }

    /// <summary>
    /// Gets the overall health status.
    /// </summary>
    public required DriveHealthStatus HealthStatus { get; init; }

    /// <summary>
    /// Gets the current drive temperature in Celsius, or null if not available.
    /// </summary>
    public float? TemperatureCelsius { get; init; }

    /// <summary>
    /// Gets the total Terabytes Written (TBW) in bytes, or null if not available.
    /// </summary>
    public long? TotalBytesWritten { get; init; }

    /// <summary>
    /// Gets the total Terabytes Read in bytes, or null if not available.
    /// </summary>
    public long? TotalBytesRead { get; init; }

    /// <summary>
    /// Gets the power-on hours, or null if not available.
    /// </summary>
    public int? PowerOnHours { get; init; }

    /// <summary>
    /// Gets the percentage of life used (for SSDs), where 100 means the drive is at the end of its life.
    /// </summary>
    public int? PercentageUsed { get; init; }
    
    /// <summary>
    /// Gets the UTC time at which this scan was performed.
    /// </summary>
    public DateTime ScannedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets the human-readable capacity format.
    /// </summary>
    public string CapacityFormatted
    {
        get
        {
            // Zero or negative capacity means the size was not read, so no figures are shown.
            if (CapacityBytes <= 0) return "No disponible";
            
            // Decimal gigabytes as drive makers label them, rounded to a whole number; a
            // 1,000,204,886,016-byte drive shows "931.5 GiB (1000 GB)".
            double gb = Math.Round(CapacityBytes / 1000000000.0);
            double gib = CapacityBytes / 1073741824.0; // 1024^3
            // The switch to TiB happens at 1000 GiB rather than 1024, so a drive between 1000 and
            // 1024 GiB shows about 0.98 TiB instead of a four-digit GiB figure.
            if (gib >= 1000.0)
            {
                // A 2,000,398,934,016-byte drive gives about 1.8 TiB and 2000 GB.
                double tib = CapacityBytes / 1099511627776.0; // 1024^4
                return $"{tib:F1} TiB ({gb:F0} GB)";
            }
            // Both units are kept in the text so the binary size reported by Windows can be
            // matched against the decimal size on the label.
            return $"{gib:F1} GiB ({gb:F0} GB)";
        }
    }

    /// <summary>
    /// Gets the NVMe percentage used formatted or N/A.
    /// </summary>
    public string WearFormatted => PercentageUsed.HasValue 
        ? $"{PercentageUsed.Value}% Desgaste ({Math.Max(0, 100 - PercentageUsed.Value)}% Vida Útil)" 
        : "N/D (Sensor no disponible)";

    /// <summary>
    /// Gets the temperature formatted.
    /// </summary>
    public string TemperatureFormatted => TemperatureCelsius.HasValue 
        ? $"{TemperatureCelsius.Value:F0}°C" 
        : "N/D";

    /// <summary>
    /// Gets the drive type string translated into Spanish.
    /// </summary>
    public string DriveTypeFormatted => DriveType switch
    {
        StorageType.SsdNvme => "NVMe M.2 (Ultra Rápido)",
        StorageType.SsdSata => "SSD SATA (Rápido)",
        StorageType.Hdd => "Disco Mecánico HDD",
        _ => "Almacenamiento Estándar"
    };

    /// <summary>
    /// Gets the health status string translated into Spanish.
    /// </summary>
    public string HealthStatusFormatted => HealthStatus switch
    {
        DriveHealthStatus.Healthy => "Saludable",
        DriveHealthStatus.Caution => "Atención (revisa los datos SMART)",
        DriveHealthStatus.Critical => "¡Crítico! (Respaldar datos ya)",
        DriveHealthStatus.Failed => "Fallo Detectado (Riesgo total)",
        _ => "No disponible"
    };
}
