/*
 * Audits running processes in one pass. A WMI snapshot of paths and command lines and a TCP table
 * keyed by PID are read first. Each Process is then turned into ProcessMetadata, scored by the
 * anomaly detector and filtered by a caller-supplied predicate, and only the entries kept are
 * hashed. Signature results and hashes are cached per path for one audit, compared
 * case-insensitively, so processes that share an executable cost one verification and one hash.
 * The Process objects passed in are disposed when the audit ends, whether it finishes, is
 * cancelled or throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Security;

/// <summary>
/// Audita los procesos en ejecución: reúne sus metadatos (ruta y línea de comandos por WMI, firma,
/// conexiones TCP, ventana, memoria, CPU), los evalúa con el detector de anomalías y calcula el
/// SHA-256 de los ejecutables que se devuelven. Firma y hash se calculan una vez por ruta.
/// </summary>
public sealed class SecurityAuditorService : ISecurityAuditorService
{
    /// <summary>
    /// Nivel a partir del cual un proceso se considera sospechoso: «Alto (Sospechoso)» o
    /// «¡Peligro! (Malicioso)».
    /// </summary>
    private const ProcessThreatLevel SuspiciousLevel = ProcessThreatLevel.High;

    private readonly IProcessAnomalyDetector _detector;
    private readonly IFileHasher _hasher;
    private readonly ISignatureVerifier _verifier;

    public SecurityAuditorService(IProcessAnomalyDetector detector, IFileHasher hasher, ISignatureVerifier verifier)
    {
        // A null collaborator fails here, at construction, rather than partway through the first
        // audit.
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ProcessAuditInfo>> AuditRunningProcessesAsync(CancellationToken cancellationToken = default)
        => AuditAsync(Process.GetProcesses(), static _ => true, cancellationToken);

    /// <summary>Audita un proceso; lanza <see cref="ArgumentException"/> si el PID no está en ejecución.</summary>
    public async Task<ProcessAuditInfo> AuditProcessAsync(int processId, CancellationToken cancellationToken = default)
    {
        // GetProcessById throws ArgumentException for an unknown PID before any audit work. A
        // process that exits after that call but before its name is read is skipped by AuditAsync,
        // which gives an empty list and the ArgumentException on the next line.
        IReadOnlyList<ProcessAuditInfo> audit = await AuditAsync([Process.GetProcessById(processId)], static _ => true, cancellationToken).ConfigureAwait(false);
        return audit.Count > 0 ? audit[0] : throw new ArgumentException($"El proceso {processId} ya no está en ejecución.", nameof(processId));
    }

    /// <summary>Procesos con nivel de amenaza alto o malicioso.</summary>
    public Task<IReadOnlyList<ProcessAuditInfo>> GetSuspiciousProcessesAsync(CancellationToken cancellationToken = default)
        => AuditAsync(Process.GetProcesses(), static a => a.ThreatLevel >= SuspiciousLevel, cancellationToken);

    /// <inheritdoc />
    public Task<SignatureVerificationResult> VerifySignatureAsync(string filePath, CancellationToken cancellationToken = default)
        => _verifier.VerifyAsync(filePath, cancellationToken);

    /// <summary>SHA-256 del archivo.</summary>
    public Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken = default)
        => _hasher.ComputeSha256Async(filePath, cancellationToken);

    /// <summary>
    /// The predicate keep runs after scoring but before hashing, so processes it filters out are
    /// never hashed, while every process with a path still has its signature checked. This method
    /// owns the processes array and disposes each element in the finally block.
    /// </summary>
    private async Task<IReadOnlyList<ProcessAuditInfo>> AuditAsync(Process[] processes, Func<AnomalyAssessment, bool> keep, CancellationToken ct)
    {
        try
        {
            // Both snapshots are taken once, before the loop, so every process is matched against
            // the same moment. A PID missing from either one simply gets no WMI data or no
            // connections.
            Dictionary<int, (string? Path, string? CommandLine)> details = ReadWmiDetails();
            Dictionary<int, List<NetworkConnectionInfo>> connections = TcpConnectionTable.ByProcess();
            // Signature results cached per executable path, case-insensitive, for the lifetime of
            // this call only.
            var signatures = new Dictionary<string, SignatureVerificationResult>(StringComparer.OrdinalIgnoreCase);
            var metadata = new List<ProcessMetadata>(processes.Length);

            foreach (Process process in processes)
            {
                ct.ThrowIfCancellationRequested();
                // ProcessName throws once the process has exited. TryRead turns that into null,
                // which is the signal to drop the process.
                string? name = TryRead(() => process.ProcessName);
                if (name is null)
                {
                    continue; // terminó durante la auditoría
                }

                // On a miss, wmi stays the default tuple, so both Path and CommandLine are null.
                details.TryGetValue(process.Id, out (string? Path, string? CommandLine) wmi);
                // Path order of preference is the WMI ExecutablePath, then MainModule (null when
                // TryRead catches an access error), then the empty string, which the detector
                // reports as an inaccessible path.
                string path = wmi.Path ?? TryRead(() => process.MainModule?.FileName) ?? string.Empty;
                SignatureVerificationResult? signature = null;
                // An empty path skips verification, so signature stays null and HasValidSignature
                // is false. Otherwise a cached result is reused, and the verifier runs at most
                // once per distinct path.
                if (path.Length > 0 && !signatures.TryGetValue(path, out signature))
                {
                    signatures[path] = signature = await _verifier.VerifyAsync(path, ct).ConfigureAwait(false);
                }

                connections.TryGetValue(process.Id, out List<NetworkConnectionInfo>? processConnections);
                // An unreadable StartTime becomes default(DateTime), which AverageCpuPercent
                // treats as unknown and maps to 0 %.
                DateTime startTime = TryRead(() => process.StartTime);
                metadata.Add(new ProcessMetadata
                {
                    ProcessId = process.Id,
                    ProcessName = name,
                    ExecutablePath = path,
                    CommandLine = wmi.CommandLine,
                    HasValidSignature = signature?.IsValid == true,
                    SignerName = signature?.SignerName,
                    MainWindowTitle = TryRead(() => process.MainWindowTitle),
                    HasNetworkConnections = processConnections is { Count: > 0 },
                    NetworkConnections = processConnections,
                    WorkingSetBytes = TryRead(() => process.WorkingSet64),
                    CpuPercent = AverageCpuPercent(TryRead(() => process.TotalProcessorTime), startTime),
                    StartTime = startTime,
                });
            }

            // Hash cache, separate from the signature cache and filled lazily, only for
            // assessments that pass keep.
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var audit = new List<ProcessAuditInfo>();
            foreach (AnomalyAssessment assessment in _detector.AnalyzeAll(metadata).Where(keep))
            {
                ProcessMetadata m = assessment.Metadata;
                audit.Add(new ProcessAuditInfo
                {
                    ProcessId = m.ProcessId,
                    ProcessName = m.ProcessName,
                    ExecutablePath = m.ExecutablePath,
                    CommandLine = m.CommandLine,
                    Publisher = m.SignerName,
                    HasValidSignature = m.HasValidSignature,
                    Sha256Hash = await HashAsync(m.ExecutablePath, hashes, ct).ConfigureAwait(false),
                    ThreatLevel = assessment.ThreatLevel,
                    Anomalies = assessment.Anomalies,
                    WorkingSetBytes = m.WorkingSetBytes,
                    CpuPercent = m.CpuPercent,
                    NetworkConnections = m.NetworkConnections ?? [],
                    StartTime = m.StartTime,
                });
            }

            return audit;
        }
        finally
        {
            // Runs even on cancellation or an exception, and also disposes processes that were
            // skipped because they had exited.
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>Cadena vacía cuando no hay ruta o el archivo no se puede leer.</summary>
    private async Task<string> HashAsync(string path, Dictionary<string, string> cache, CancellationToken ct)
    {
        // With no path there is nothing to hash, and the empty string is the "no hash" value
        // callers receive.
        if (path.Length == 0)
        {
            return string.Empty;
        }

        if (!cache.TryGetValue(path, out string? hash))
        {
            try
            {
                // Only I/O and access errors are absorbed here; cancellation and any other
                // exception propagate out of the audit.
                hash = await _hasher.ComputeSha256Async(path, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                hash = string.Empty;
            }

            // Failures are cached as empty strings too, so an unreadable file is not retried for
            // the next process with the same path.
            cache[path] = hash;
        }

        return hash;
    }

    /// <summary>CPU media desde el arranque del proceso, en % del total de núcleos.</summary>
    private static double AverageCpuPercent(TimeSpan processorTime, DateTime startTime)
    {
        // Example: 2,000 ms of CPU over 10,000 ms of elapsed time on 4 logical processors gives
        // 2000 / 10000 / 4 * 100 = 5 %. A single fully busy thread on 4 processors tops out near
        // 25 %.
        double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
        // A missing start time, or a start time at or after now, yields 0 instead of dividing by
        // zero or by a negative span. The result is capped at 100.
        return startTime == default || elapsedMs <= 0
            ? 0
            : Math.Min(100, processorTime.TotalMilliseconds / elapsedMs / Environment.ProcessorCount * 100);
    }

    /// <summary>Ruta y línea de comandos de cada PID (Win32_Process); vacío fuera de Windows o si WMI falla.</summary>
    private static Dictionary<int, (string? Path, string? CommandLine)> ReadWmiDetails()
    {
        var details = new Dictionary<int, (string? Path, string? CommandLine)>();
        // WMI exists only on Windows; elsewhere the audit relies entirely on Process properties.
        if (!OperatingSystem.IsWindows())
        {
            return details;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process");
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementBaseObject item in results)
            {
                // Each result object is disposed as soon as it has been read.
                using (item)
                {
                    // Win32_Process.ProcessId comes back boxed as uint, so it must be unboxed as
                    // uint before narrowing to int. Missing ExecutablePath or CommandLine values
                    // stay null through the as casts.
                    details[(int)(uint)item["ProcessId"]] = (item["ExecutablePath"] as string, item["CommandLine"] as string);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Sin WMI se sigue con lo que da System.Diagnostics.Process.
        }

        return details;
    }

    /// <summary>Lee una propiedad del proceso; el valor por defecto si terminó o no hay acceso.</summary>
    private static T? TryRead<T>(Func<T> read)
    {
        try
        {
            // Only the exceptions Process raises for exited, inaccessible or unsupported processes
            // are swallowed. The default is null for strings, zero for numbers and TimeSpan, and
            // default(DateTime) for times.
            return read();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return default;
        }
    }
}
