using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// Cola de acciones del menú de la bandeja a la espera de que una operación del
/// <see cref="PowerViewModel"/> termine (<see cref="PowerViewModel.IsExecuting"/>).
/// <list type="number">
/// <item><description>Si una acción se pide mientras el servicio está ocupado, se
/// <b>encola</b> y se ejecuta sola al liberarse. Las invocaciones duplicadas se descartan
/// (no se encolan).</description></item>
/// <item><description>Si al ejecutarla sigue sin poder correr, se <b>reintenta</b> con un
/// límite y <b>sin mostrar ningún diálogo</b>; al agotarse los reintentos se descarta, se
/// registra y se notifica con un balón. Los errores de los comandos se registran en el
/// log.</description></item>
/// </list>
/// El intento de ejecución comprueba <c>IAsyncRelayCommand.CanExecute</c> y, si procede, llama a
/// <c>ExecuteAsync</c>, de modo que un reintento respeta las mismas reglas que el comando usado
/// desde la ventana.
/// </summary>
public sealed class TrayActionQueue : IDisposable
{
    /// <summary>
    /// Upper bound on queued actions; a new request beyond it is rejected and only logged, with no
    /// balloon.
    /// </summary>
    internal const int MaxPendingActions = 20;
    internal const int DefaultMaxRetries = 5;
    internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(500);

    private readonly PowerViewModel _power;
    private readonly IUiDispatcher _ui;
    private readonly Action<string, string>? _notifyBalloon;
    private readonly IAppLogger _logger;
    private readonly int _maxRetries;
    private readonly TimeSpan _retryDelay;
    private readonly Action<Func<Task>>? _drainScheduler;
    private readonly object _gate = new();
    private readonly Queue<PendingAction> _pending = new();
    private bool _subscribed;
    private int _drainScheduled;
    private bool _disposed;

    /// <param name="drainScheduler">
    /// Planificador alternativo para el drenado de la cola (p. ej. en pruebas). Si es
    /// <see langword="null"/>, el despacho usa el dispatcher de WPF.
    /// </param>
    public TrayActionQueue(PowerViewModel power, IUiDispatcher ui, Action<string, string>? notifyBalloon, IAppLogger logger,
        int maxRetries = DefaultMaxRetries, TimeSpan? retryDelay = null,
        Action<Func<Task>>? drainScheduler = null)
    {
        _drainScheduler = drainScheduler;
        // A value of zero or less is raised to one, so every blocked action gets at least one
        // retry before it is discarded.
        _maxRetries = Math.Max(1, maxRetries);
        _retryDelay = retryDelay ?? DefaultRetryDelay;
        _power = power ?? throw new ArgumentNullException(nameof(power));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _notifyBalloon = notifyBalloon;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Número de acciones pendientes de ejecutar cuando el servicio quede libre.</summary>
    public int PendingCount
    {
        get { lock (_gate) return _pending.Count; }
    }

    /// <summary>
    /// Ejecuta <paramref name="command"/> ya (si el servicio está libre y el comando puede
    /// correr) o lo encola para ejecutarlo en cuanto termine la operación en curso.
    /// </summary>
    /// <remarks>
    /// El intento inmediato se produce en el dispatcher de la UI, donde se vuelve a comprobar
    /// si el servicio está libre antes de ejecutar.
    /// </remarks>
    public void EnqueueOrExecute(string label, IAsyncRelayCommand command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(command);
        // Read without the lock; the enqueue paths check the flag again under _gate, so a late
        // call after Dispose still adds nothing.
        if (_disposed) return;

        // Busy check made on the calling thread; ExecuteOrRequeue repeats it on the UI thread
        // because the state can change before the posted action runs.
        if (_power.IsExecuting || !command.CanExecute(null))
        {
            // Mientras haya operación en curso el comando no puede ejecutarse: se encola directo.
            EnqueueWithNotice(label, command);
            return;
        }
        // El CanExecute se vuelve a comprobar en el dispatcher de la UI.
        _ui.Post(() => ExecuteOrRequeue(label, command), _logger, "TrayActionQueue");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending.Clear();
            UnsubscribeLocked();
        }
    }

    private void EnqueueWithNotice(string label, IAsyncRelayCommand command)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // A fresh request starts with zero attempts; a duplicate command instance or a full
            // queue shows no balloon, only a warning in the log.
            if (!TryEnqueueLocked(new PendingAction(label, command, 0), out string? rejection))
            {
                _logger.Warn($"Acción de bandeja '{label}' no encolada: {rejection}.");
                return;
            }
        }

        // The balloon is raised outside the lock so the notification callback never runs while
        // _gate is held.
        _notifyBalloon?.Invoke(
            "JaldeZo — Acción en cola",
            $"'{label}' se ejecutará automáticamente al finalizar la operación actual.");

        // Closes the race where IsExecuting went false before the PropertyChanged subscription
        // existed, which would otherwise leave the item waiting for an event that never comes.
        if (!_power.IsExecuting)
        {
            // La operación ya terminó entre el chequeo y el encolado.
            ScheduleDrain();
        }
    }

    private bool TryEnqueueLocked(PendingAction action, out string? rejection)
    {
        rejection = null;
        foreach (PendingAction pending in _pending)
        {
            // Duplicates are detected by command reference, not by label, so two labels sharing
            // one command count as the same action.
            if (ReferenceEquals(pending.Command, action.Command))
            {
                rejection = "ya estaba en cola";
                return false;
            }
        }
        if (_pending.Count >= MaxPendingActions)
        {
            rejection = "la cola está llena";
            return false;
        }
        _pending.Enqueue(action);
        // The subscription lives only while there is pending work; every path that empties the
        // queue unsubscribes.
        EnsureSubscribedLocked();
        return true;
    }

    private void ExecuteOrRequeue(string label, IAsyncRelayCommand command)
    {
        if (_disposed) return;
        if (_power.IsExecuting || !command.CanExecute(null))
        {
            EnqueueWithNotice(label, command);
            return;
        }
        // Dispara y se olvida: los errores del comando se registran en RunQueuedCommandAsync.
        RunQueuedCommandAsync(label, command);
    }

    private void EnsureSubscribedLocked()
    {
        if (!_subscribed)
        {
            _power.PropertyChanged += OnPowerPropertyChanged;
            _subscribed = true;
        }
    }

    private void UnsubscribeLocked()
    {
        if (_subscribed)
        {
            _power.PropertyChanged -= OnPowerPropertyChanged;
            _subscribed = false;
        }
    }

    private void OnPowerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_disposed) return;
        // null = notificación de "todas las propiedades": también sirve de gatillo.
        if (e.PropertyName is null or "IsExecuting" && !_power.IsExecuting)
        {
            ScheduleDrain();
        }
    }

    private void ScheduleDrain()
    {
        // The flag collapses several triggers into a single pending drain; DrainNextAsync resets
        // it first so a trigger arriving while it runs can schedule the next one.
        if (_disposed || Interlocked.CompareExchange(ref _drainScheduled, 1, 0) != 0) return;
        if (_drainScheduler is not null)
        {
            _drainScheduler(DrainNextAsync);
            return;
        }
        // Si la notificación llega desde el propio dispatcher de WPF, se despacha con prioridad
        // de fondo para no encadenar la ejecución reentrantemente.
        Dispatcher? current = Dispatcher.FromThread(Thread.CurrentThread);
        if (current is not null && !current.HasShutdownStarted && !current.HasShutdownFinished)
        {
            // Background priority lets the current notification finish before draining, avoiding
            // reentrant execution inside the PropertyChanged handler.
            current.BeginInvoke(DispatcherPriority.Background, new Action(() => _ = DrainNextAsync()));
        }
        else
        {
            // Fuera del dispatcher: se pasa por un subproceso del pool y se despacha a la UI
            // mediante IUiDispatcher.
            _ = Task.Run(async () =>
            {
                // Yield guarantees the continuation leaves the notifying thread before marshalling
                // to the UI.
                await Task.Yield();
                await _ui.InvokeAsync(() => _ = DrainNextAsync()).ConfigureAwait(false);
            });
        }
    }

    /// <summary>
    /// Intenta ejecutar la siguiente acción encolada si el servicio ya está libre. Si la
    /// acción no puede ejecutarse, se reintenta o se descarta (ver
    /// <see cref="RetryOrDiscardAsync"/>) sin mostrar ningún diálogo modal.
    /// </summary>
    private async Task DrainNextAsync()
    {
        // Reset before reading the queue: if it were reset afterwards, a request made in between
        // would be lost with no drain scheduled.
        Volatile.Write(ref _drainScheduled, 0);
        PendingAction? item = null;
        lock (_gate)
        {
            // Still busy: the item stays queued and the next IsExecuting change schedules the
            // drain again.
            if (_disposed || _power.IsExecuting)
            {
                return;
            }
            if (_pending.Count == 0)
            {
                UnsubscribeLocked();
                return;
            }
            // Only one item is taken per drain; the next one is chained from RunQueuedCommandAsync
            // or the retry and discard paths.
            item = _pending.Dequeue();
        }

        if (item is not null)
        {
            if (!item.Command.CanExecute(null))
            {
                await RetryOrDiscardAsync(item).ConfigureAwait(true);
            }
            else
            {
                await RunQueuedCommandAsync(item.Label, item.Command).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// La acción sigue bloqueada. Si aún no se han agotado los reintentos se vuelve a encolar
    /// tras una pausa breve; si no, se descarta, se registra en el log y se muestra una
    /// notificación en vez de un diálogo modal.
    /// </summary>
    private async Task RetryOrDiscardAsync(PendingAction item)
    {
        // Example with the default of 5: the action is retried while Attempts stays at 5 or below,
        // and the sixth failed check discards it.
        PendingAction next = item with { Attempts = item.Attempts + 1 };
        if (next.Attempts > _maxRetries)
        {
            _logger.Warn($"Acción de bandeja '{item.Label}' descartada: no pudo ejecutarse tras {_maxRetries} reintentos.");
            _notifyBalloon?.Invoke(
                "JaldeZo — Acción descartada",
                $"'{item.Label}' no pudo ejecutarse y se descartó. Inténtalo de nuevo desde la ventana principal.");
            ContinueWithRemaining();
            return;
        }

        lock (_gate)
        {
            if (_disposed) return;
            // The retry goes to the back of the queue, so other pending actions run before it is
            // tried again.
            if (!TryEnqueueLocked(next, out string? rejection))
            {
                _logger.Info($"Reintento de la acción de bandeja '{item.Label}' omitido: {rejection}.");
                ContinueWithRemaining();
                return;
            }
        }

        // The delay is applied after re-enqueuing, so the item stays visible in PendingCount and
        // counts as a duplicate during the pause.
        if (_retryDelay > TimeSpan.Zero)
        {
            // Pausa breve al volver a encolar la misma acción: evita reintentos frenéticos.
            await Task.Delay(_retryDelay).ConfigureAwait(true);
        }
        // If the service became busy in the meantime, the PropertyChanged subscription will
        // trigger the drain instead.
        if (!_power.IsExecuting)
        {
            ScheduleDrain();
        }
    }

    /// <summary>Si quedan más elementos en la cola tras un descarte, encadena el drenado.</summary>
    private void ContinueWithRemaining()
    {
        bool hasMore;
        lock (_gate)
        {
            hasMore = !_disposed && _pending.Count > 0;
            if (!hasMore)
            {
                UnsubscribeLocked();
            }
        }
        if (hasMore && !_power.IsExecuting)
        {
            ScheduleDrain();
        }
    }

    /// <summary>
    /// Ejecuta la <paramref name="command"/> encolada y, en cualquier caso (aunque el
    /// comando lance o se cancele), drena el siguiente elemento de la cola. Los errores se
    /// registran en el log y <b>no</b> muestran ningún diálogo.
    /// </summary>
    private async Task RunQueuedCommandAsync(string label, IAsyncRelayCommand command)
    {
        bool hasMore;
        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI context, where the
            // command and the view model are used.
            await command.ExecuteAsync(null).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            _logger.Info($"Acción de bandeja '{label}' cancelada.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Error al ejecutar la acción de bandeja '{label}'.", ex);
        }
        finally
        {
            lock (_gate)
            {
                // The check and the unsubscribe share one lock, so an item enqueued concurrently
                // cannot be left without a subscription.
                hasMore = !_disposed && _pending.Count > 0;
                if (!hasMore)
                {
                    UnsubscribeLocked();
                }
            }
            if (hasMore && !_power.IsExecuting)
            {
                ScheduleDrain();
            }
        }
    }

    /// <summary>Elemento de la cola: etiqueta, comando y número de intentos.</summary>
    private sealed record PendingAction(string Label, IAsyncRelayCommand Command, int Attempts);
}
