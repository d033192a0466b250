namespace JaldeZo.Core.Models;

/// <summary>
/// Representa la información de un paquete de controlador en el almacén de Windows (Driver Store).
/// </summary>
public record DriverPackageInfo
{
    /// <summary>
    /// Required members must be set in the object initializer, otherwise the code does not compile.
    /// </summary>
    public required string DriverId { get; init; }
    public required string OriginalName { get; init; }
    public required string ProviderName { get; init; }
    public required string ClassName { get; init; }
    public DateTime? DriverDate { get; init; }
    public required string Version { get; init; }

    /// <summary>Tamaño en bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>True si no es la versión más reciente de ese controlador.</summary>
    public bool IsObsolete { get; init; }

    /// <summary>True si el controlador está siendo utilizado por algún dispositivo activo.</summary>
    public bool IsActive { get; init; }

    // Compatibilidad UI
    public DateTime? Date => DriverDate;
    /// <summary>
    /// Aliases kept for UI bindings; they always mirror DriverDate and IsActive.
    /// </summary>
    public bool IsInUse => IsActive;

    // Propiedades de ayuda para la interfaz de usuario
    public string SizeFormatted
    {
        get
        {
            long bytes = SizeBytes;
            // Thresholds use powers of 1024, so 1,572,864 bytes shows as "1.5 MB" and 2,048 bytes
            // as "2 KB".
            if (bytes >= 1024 * 1024)
            {
                // 1024 * 1024 * 1024 still fits in an int, so this constant does not overflow
                // before the comparison with a long.
                if (bytes >= 1024 * 1024 * 1024)
                    return $"{(double)SizeBytes / (1024 * 1024 * 1024):F2} GB";
                return $"{(double)SizeBytes / (1024 * 1024):F1} MB";
            }
            if (bytes >= 1024)
                return $"{(double)SizeBytes / 1024:F0} KB";
            
            // Values below 1 KB, including zero and negatives, are shown as raw bytes.
            return $"{SizeBytes} bytes";
        }
    }

    public string ObsoleteFormatted => IsObsolete ? "Sí (Antiguo)" : "No (Vigente)";

    public string ActiveFormatted => IsActive ? "Sí (En uso)" : "No (Inactivo)";
}
