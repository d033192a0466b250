using JaldeZo.Core.Measurements;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Fuente de verdad única de la VRAM dedicada de la gráfica.
///
/// Cadena: (1) HardwareInformation.qwMemorySize — registro de clase de display, 64 bits, el dato
/// fiable; (2) CIM Win32_VideoController.AdapterRAM — es un uint y SATURA a 4.293.918.720 bytes
/// (≈ 4 GiB-1 MiB) en cuanto la gráfica tiene 4 GiB o más. Un valor que cae casi en ese techo NO
/// es una medición fiable: declararlo como memoria real sería engañar; y si no hay valor de 64 bits,
/// la cantidad real no se puede conocer. Puro.
/// </summary>
public static class GpuVramResolver
{
    private const long FourGibibytes = 4_294_967_296L;   // 2^32
    private const long CapTolerance = 4_194_304L;        // 4 MiB de holgura sobre el techo
    private const double BytesPerGibibyte = 1_073_741_824d; // 2^30, bytes REALES (2^30 bytes)

    public static MeasurementResult<long> Resolve(long? registryBytes, long? adapterRamBytes, DateTimeOffset now)
    {
        // Zero or negative registry values are ignored, so the code falls back to AdapterRAM.
        if (registryBytes is > 0)
        {
            return MeasurementResult<long>.Ok(registryBytes.Value, "B",
                "Registro (HardwareInformation.qwMemorySize)", now,
                MeasurementConfidence.High);
        }

        // Un valor cercano a la saturación de 32 bits (4 GiB) no es la VRAM real: AdapterRAM no tiene
        // componente de 64 bits y Windows lo satura. No se presenta como memoria; se dice la verdad.
        if (adapterRamBytes is > 0 && adapterRamBytes.Value < FourGibibytes - CapTolerance)
        {
            return MeasurementResult<long>.Ok(adapterRamBytes.Value, "B",
                "CIM Win32_VideoController.AdapterRAM", now,
                MeasurementConfidence.Medium);
        }

        // A positive but rejected AdapterRAM means the 32-bit cap was hit; a missing or
        // non-positive value means nothing was reported.
        var reason = adapterRamBytes is > 0
            ? "Windows solo informa 4 GB por un límite de 32 bits (AdapterRAM) y no hay valor de 64 bits; la cantidad real no se puede determinar."
            : "Windows no informó la memoria de la gráfica.";
        return MeasurementResult<long>.NotAvailable("B", "CIM Win32_VideoController.AdapterRAM", reason, now);
    }

    public static string ToText(MeasurementResult<long> vram)
    {
        ArgumentNullException.ThrowIfNull(vram);
        if (vram.Status != MeasurementStatus.Ok)
        {
            return $"No disponible ({vram.Reason})";
        }

        // Rounded to one decimal, e.g. 8,589,934,592 B becomes "8 GiB" and 2,147,483,648 B becomes
        // "2 GiB".
        var gib = Math.Round(vram.Value / BytesPerGibibyte, 1);
        return $"{gib:0.#} GiB";
    }
}
