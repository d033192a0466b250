using System.Diagnostics;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>Lee las métricas del proceso actual.</summary>
public static class ProcessMetrics
{
    /// <summary>Captura memoria, GC, hilos y handles del proceso actual.</summary>
    public static ProcessMetricsSnapshot Capture()
    {
        using var process = Process.GetCurrentProcess();
        var gc = GC.GetGCMemoryInfo();
        return new ProcessMetricsSnapshot(
            process.WorkingSet64,
            process.PrivateMemorySize64,
            GC.GetTotalMemory(false),
            gc.HeapSizeBytes,
            gc.TotalCommittedBytes,
            process.Threads.Count,
            process.HandleCount,
            GC.CollectionCount(0),
            GC.CollectionCount(1),
            GC.CollectionCount(2));
    }
}
