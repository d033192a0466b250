using System.Globalization;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Fotografía de las métricas del proceso en un instante: las mismas cifras que imprime
/// <see cref="MemoryProbe"/>.
/// </summary>
public sealed record ProcessMetricsSnapshot(
    long WorkingSetBytes,
    long PrivateBytes,
    long GcTotalBytes,
    long GcHeapBytes,
    long GcCommittedBytes,
    int Threads,
    int Handles,
    int Gen0,
    int Gen1,
    int Gen2)
{
    /// <summary>Línea breve para el latido y el informe de última voluntad.</summary>
    public string ToLine()
    {
        static string Mb(long bytes) => (bytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
        return $"ws={Mb(WorkingSetBytes)}MB privado={Mb(PrivateBytes)}MB gc={Mb(GcTotalBytes)}MB " +
               $"gcHeap={Mb(GcHeapBytes)}MB gcCommitted={Mb(GcCommittedBytes)}MB hilos={Threads} " +
               $"handles={Handles} gen0={Gen0} gen1={Gen1} gen2={Gen2}";
    }
}
