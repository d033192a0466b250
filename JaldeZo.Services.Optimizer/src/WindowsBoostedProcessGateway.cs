/*
 * Reads a process's name and start time by PID, and restores a priority class and an optional
 * affinity mask. Lookup or access failures come back as null or false instead of exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace JaldeZo.Services.Optimizer
{
    // Consulta y restaura la prioridad y la afinidad del proceso del juego a través de System.Diagnostics.
    public sealed class WindowsBoostedProcessGateway : IBoostedProcessGateway
    {
        public BoostedProcessIdentity? TryGetIdentity(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                // An exited process yields null. If only the start time cannot be read, it is null
                // but the name still comes back.
                return process.HasExited ? null : new BoostedProcessIdentity(process.ProcessName, ReadStartTimeUtc(process));
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidOperationException)
            {
                return null; // ya no existe
            }
        }

        public bool TryRestore(int processId, ProcessPriorityClass priority, long? affinityMask)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                // Priority is set first, so if it throws, affinity is never tried. If affinity
                // throws, the priority change stays but the method returns false.
                process.PriorityClass = priority;

                // A null or zero mask leaves affinity untouched and still counts as success. A
                // mask of 15, for example, pins the process to processors 0 to 3.
                if (affinityMask is { } mask && mask != 0 && OperatingSystem.IsWindows())
                {
                    process.ProcessorAffinity = (nint)mask;
                }

                return true;
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidOperationException
                    or Win32Exception or NotSupportedException)
            {
                OptimizerTrace.Warn(nameof(WindowsBoostedProcessGateway), $"No se pudo restaurar el PID {processId}", exception);
                return false;
            }
        }

        private static DateTime? ReadStartTimeUtc(Process process)
        {
            try
            {
                // StartTime is reported in local time, so it is converted to UTC.
                return process.StartTime.ToUniversalTime();
            }
            catch (Exception exception) when (
                exception is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                return null;
            }
        }
    }
}
