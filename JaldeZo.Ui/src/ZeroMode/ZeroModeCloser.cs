/*
 * Asks every process in the list to close its windows, then polls until each is gone, the deadline
 * passes or the operation is cancelled. CloseAsync calls AskAll first and then WaitAsync. Both
 * share one results array that matches the input order, where null means "no outcome yet", and
 * each stage fills only slots that are still null. Whatever remains null at the end is filled
 * depending on how the wait ended.
 */
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Pide cerrar sus ventanas a cada proceso, espera a que se cierren dentro del plazo y explica el
/// resultado de cada uno. Solo pide el cierre; no fuerza nada.
/// </summary>
public sealed class ZeroModeCloser
{
    /// <summary>
    /// All time reads and delays go through _clock, so the deadline and polling both follow the
    /// injected clock.
    /// </summary>
    private readonly IProcessActions _processes;
    private readonly IWindowCloser _windows;
    private readonly IZeroModeClock _clock;

    public ZeroModeCloser(IProcessActions processes, IWindowCloser windows, IZeroModeClock clock)
    {
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    // `ConfigureAwait(false)`: la espera no necesita volver al hilo de la interfaz; el progreso
    // se informa por `IProgress`.
    public async Task<IReadOnlyList<ZeroModeProcessResult>> CloseAsync(
        IReadOnlyList<ClassifiedProcess> toClose,
        ZeroModeCloseOptions options,
        IProgress<ZeroModeProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(toClose);
        // A null options value falls back to Default, and the value is normalized before Wait and
        // Poll are read.
        options = (options ?? ZeroModeCloseOptions.Default).Normalized();
        var results = new ZeroModeProcessResult?[toClose.Count];
        var pending = AskAll(toClose, results, progress, cancellationToken);
        bool cancelled = await WaitAsync(pending, results, options, progress, toClose.Count, cancellationToken)
                             .ConfigureAwait(false);

        // Pending processes that are still undecided get a cancellation note if the wait was
        // cancelled; otherwise Unfinished explains them from the original close request.
        foreach (var p in pending.Where(p => results[p.Index] is null))
        {
            results[p.Index] = cancelled
                ? new ZeroModeProcessResult(p.Process, ZeroModeOutcome.StillOpen,
                    "Se canceló antes de terminar el plazo; seguía abierto.")
                : Unfinished(p);
        }

        // Slots that are still null belong to items AskAll never reached, because its loop stops
        // once cancellation is requested.
        return results.Select((r, i) => r ?? new ZeroModeProcessResult(
                toClose[i], ZeroModeOutcome.NotAttempted,
                "No se llegó a intentar: la operación se canceló."))
                      .ToList();
    }

    /// <summary>
    /// Primera ronda: comprueba que el PID sigue siendo el mismo proceso y le pide cerrar sus ventanas,
    /// sin esperar, para que todos se pidan enseguida y se esperen juntos.
    /// </summary>
    private List<Pending> AskAll(
        IReadOnlyList<ClassifiedProcess> toClose, ZeroModeProcessResult?[] results,
        IProgress<ZeroModeProgress>? progress, CancellationToken ct)
    {
        var pending = new List<Pending>();
        // Cancellation is checked before each item, so items after that point keep a null result.
        for (int i = 0; i < toClose.Count && !ct.IsCancellationRequested; i++)
        {
            var item = toClose[i];
            progress?.Report(new ZeroModeProgress(i, toClose.Count, "Pidiendo cerrar " + item.Process.Name));
            // Locked processes are never asked to close; they are reported as Protected with their
            // classification reason.
            if (item.IsLocked)
            {
                results[i] = new ZeroModeProcessResult(item, ZeroModeOutcome.Protected,
                    "Protegido: " + item.Reason);
                continue;
            }

            // This snapshot is taken from classification time. Comparing it with the live identity
            // stops a reused PID from being closed.
            var seen = new ProcessIdentity(
                item.Process.ProcessId, item.Process.StartTimeUtc, item.Process.ExecutablePath);
            // When no identity is found for the PID, the process has already exited.
            var current = _processes.TryGetIdentity(item.Process.ProcessId);
            if (current is null)
            {
                results[i] = new ZeroModeProcessResult(item, ZeroModeOutcome.Closed,
                    "Ya no estaba abierto.");
                continue;
            }

            // The PID now belongs to a different process, so no close request is sent.
            if (!seen.Matches(current))
            {
                results[i] = new ZeroModeProcessResult(item, ZeroModeOutcome.Closed,
                    "Ese número de proceso lo usa ahora otro programa; no se tocó.");
                continue;
            }

            // The close request is kept so Unfinished can explain later why the process stayed
            // open.
            pending.Add(new Pending(i, item, seen, _windows.RequestClose(item.Process.ProcessId)));
        }

        return pending;
    }

    /// <summary>
    /// Sondea hasta que se cierren todos los pedidos, venza el plazo o se cancele. <c>true</c> si se
    /// canceló con procesos todavía abiertos.
    /// </summary>
    private async Task<bool> WaitAsync(
        List<Pending> pending, ZeroModeProcessResult?[] results, ZeroModeCloseOptions options,
        IProgress<ZeroModeProgress>? progress, int total, CancellationToken ct)
    {
        // The deadline is fixed once, and the first check runs before any delay. Processes that
        // closed during AskAll are therefore counted right away.
        var deadline = _clock.UtcNow + options.Wait;
        bool cancelledAtExit;
        try
        {
            while (true)
            {
                MarkClosed(pending, results);
                int left = pending.Count(p => results[p.Index] is null);
                progress?.Report(new ZeroModeProgress(
                    total - left, total,
                    left == 0 ? "Listo" : "Esperando a que cierren " + left + " programa(s)"));
                if (left == 0 || _clock.UtcNow >= deadline || ct.IsCancellationRequested)
                {
                    // This returns true only when the loop ends through cancellation with some
                    // processes still open. Ending because all closed or because the deadline
                    // passed returns false.
                    return ct.IsCancellationRequested && left > 0;
                }

                await _clock.DelayAsync(options.Poll, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // After cancellation inside the delay, one last check records processes that closed in
            // the meantime before reporting cancellation.
            MarkClosed(pending, results);
            cancelledAtExit = true;
        }

        return cancelledAtExit;
    }

    private void MarkClosed(List<Pending> pending, ZeroModeProcessResult?[] results)
    {
        foreach (var p in pending.Where(p => results[p.Index] is null))
        {
            // When the live identity no longer matches the snapshot, the process counts as closed.
            if (!p.Identity.Matches(_processes.TryGetIdentity(p.Identity.ProcessId)))
            {
                results[p.Index] = new ZeroModeProcessResult(
                    p.Process, ZeroModeOutcome.Closed, "Se cerró al pedírselo.");
            }
        }
    }

    /// <summary>Se terminó el plazo y el proceso seguía abierto: se explica según lo que pasó al pedirle cerrar.</summary>
    private static ZeroModeProcessResult Unfinished(Pending p)
    {
        var request = p.Request;
        // A hung window, or windows found but none asked to close, means the process is waiting on
        // the user.
        if (request.AnyHung || (request.WindowsFound > 0 && request.WindowsAsked == 0))
        {
            return new ZeroModeProcessResult(p.Process, ZeroModeOutcome.NotResponding,
                "Espera tu respuesta (por ejemplo, guardar cambios). Atiéndela o usa Forzar si no te importa perder lo no guardado.");
        }

        // Windows existed and were asked, yet the process remains; when no windows were found, it
        // is running in the background.
        if (request.WindowsFound != 0)
        {
            return new ZeroModeProcessResult(p.Process, ZeroModeOutcome.StillOpen,
                "Sigue abierta en la bandeja: ciérrala desde el icono junto al reloj o usa Forzar.");
        }

        return new ZeroModeProcessResult(p.Process, ZeroModeOutcome.StillOpen,
            "Sigue abierta en segundo plano: ciérrala desde su aplicación o usa Forzar.");
    }

    /// <summary>
    /// Index points back into the results array; Identity is the snapshot that MarkClosed compares
    /// against.
    /// </summary>
    private sealed record Pending(
        int Index, ClassifiedProcess Process, ProcessIdentity Identity, WindowCloseRequest Request);
}
