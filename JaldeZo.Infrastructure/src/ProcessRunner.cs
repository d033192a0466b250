using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Ejecuta herramientas del sistema y scripts de PowerShell con la salida capturada, tiempo
/// límite y cancelación.
/// </summary>
/// <remarks>
/// <para>
/// Todo nombre pasa por <see cref="SystemToolResolver"/>: solo se lanzan rutas absolutas de una
/// unidad local o las herramientas de su lista de confianza, nunca un ejecutable buscado en el PATH.
/// </para>
/// <para>
/// Un lanzamiento rechazado devuelve el código -2 con el motivo en la salida de error. Al agotarse
/// el tiempo se termina el árbol de procesos y el resultado lleva <c>TimedOut</c> con código -1; una
/// cancelación también lo termina y se propaga. JaldeZo no eleva procesos hijos: con
/// <c>requiresElevation</c> y sin privilegios de administrador la ejecución se rechaza.
/// </para>
/// </remarks>
public sealed class ProcessRunner : IProcessRunner
{
    private const int RefusedExitCode = -2;
    private const int TimedOutExitCode = -1;

    /// <summary>
    /// Salida en UTF-8 y sin registros de progreso, que PowerShell escribiría como CLIXML en la
    /// salida de error redirigida.
    /// </summary>
    private const string PowerShellPrologue =
        "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n$ProgressPreference = 'SilentlyContinue'\r\n";

    private readonly SystemToolResolver _resolver;

    public ProcessRunner(ISystemToolEnvironment? environment = null)
    {
        _resolver = new SystemToolResolver(environment ?? new WindowsSystemToolEnvironment());
    }

    /// <inheritdoc />
    public Task<ProcessRunResult> RunAsync(
        string fileName,
        string arguments,
        TimeSpan? timeout = null,
        bool requiresElevation = false,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(fileName, arguments, timeout, requiresElevation, encoding: null, cancellationToken);

    /// <inheritdoc />
    public Task<ProcessRunResult> RunPowerShellAsync(
        string script,
        TimeSpan? timeout = null,
        bool requiresElevation = false,
        CancellationToken cancellationToken = default)
    {
        // The script travels as Base64 UTF-16LE, so no quoting of its contents is needed.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(PowerShellPrologue + script));
        return RunCoreAsync(
            "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            timeout,
            requiresElevation,
            Encoding.UTF8,
            cancellationToken);
    }

    private async Task<ProcessRunResult> RunCoreAsync(
        string fileName, string arguments, TimeSpan? timeout, bool requiresElevation, Encoding? encoding, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();

        if (requiresElevation && !Environment.IsPrivilegedProcess)
        {
            return Result(RefusedExitCode, string.Empty,
                "La operación requiere ejecutar JaldeZo como administrador.", stopwatch, timedOut: false);
        }

        ToolResolution tool = _resolver.Resolve(fileName);
        if (!tool.IsResolved)
        {
            return Result(RefusedExitCode, string.Empty, tool.Error!, stopwatch, timedOut: false);
        }

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(tool.Path!, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // Tools write in the console code page (null keeps the platform default); the
                // PowerShell prologue switches its output to UTF-8.
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding,
            },
        };

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Trace.TraceWarning($"JaldeZo: no se pudo iniciar '{tool.Path}': {ex.Message}");
            return Result(RefusedExitCode, string.Empty, ex.Message, stopwatch, timedOut: false);
        }

        // Both streams are drained from the start so a full pipe never blocks the child.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        Task<string> stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } span)
        {
            limit.CancelAfter(span);
        }

        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            // Caller cancellation propagates; only the timeout becomes a result.
            ct.ThrowIfCancellationRequested();
            string error = await stderr.ConfigureAwait(false);
            return Result(TimedOutExitCode, await stdout.ConfigureAwait(false),
                $"El proceso no terminó en {timeout}. {error}".Trim(), stopwatch, timedOut: true);
        }

        return Result(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false),
            stopwatch, timedOut: false);
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            Trace.TraceWarning($"JaldeZo: no se pudo terminar el proceso: {ex.Message}");
        }
    }

    private static ProcessRunResult Result(int exitCode, string output, string error, Stopwatch stopwatch, bool timedOut) =>
        new()
        {
            ExitCode = exitCode,
            StandardOutput = output,
            StandardError = error,
            Duration = stopwatch.Elapsed,
            TimedOut = timedOut,
        };
}
