using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Base de los ViewModels: aporta logging (vía <see cref="IAppLogger"/>), el estado común
/// de ejecución (<see cref="IsExecuting"/>, <see cref="StatusText"/>) y un helper para ejecutar operaciones
/// exclusivas (<see cref="RunExclusiveAsync"/>) con cancelación.
/// El overload con <see cref="IUiDispatcher"/> es opcional.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    private readonly ReentrancyGuard _notifyGuard;
    private readonly IUiDispatcher? _uiDispatcher;
    private CancellationTokenSource? _currentCts;
    private readonly List<IRelayCommand> _guardedCommands = [];
    private int _executionState;
    private bool _isExecuting;
    private string _statusText = string.Empty;

    protected ViewModelBase(IAppLogger logger)
        : this(logger, null)
    {
    }

    protected ViewModelBase(IAppLogger logger, IUiDispatcher? dispatcher)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _notifyGuard = new ReentrancyGuard(GetType().Name + ".NotifyGuardedCommands", 16, logger);
        _uiDispatcher = dispatcher;
    }

    /// <summary>Logger del ViewModel.</summary>
    protected IAppLogger Logger { get; }

    /// <summary>Despachador de UI abstraído. Nulo salvo que el ViewModel se construyera con uno.</summary>
    protected IUiDispatcher? UiDispatcher => _uiDispatcher;

    /// <summary>True mientras se está ejecutando una operación asíncrona. Al cambiar se notifica
    /// también <see cref="IsNotExecuting"/> y se reevalúan los comandos vigilados.</summary>
    public bool IsExecuting
    {
        get => _isExecuting;
        private set
        {
            if (SetProperty(ref _isExecuting, value))
            {
                OnPropertyChanged(nameof(IsNotExecuting));
                NotifyGuardedCommands();
            }
        }
    }

    /// <summary>Espejo de <see cref="IsExecuting"/> (false mientras se ejecuta).</summary>
    public bool IsNotExecuting => !_isExecuting;

    /// <summary>
    /// Texto breve de estado del ViewModel.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        protected set => SetProperty(ref _statusText, value);
    }

    /// <summary>Cancela la operación en curso, si la hay. Seguro tras Dispose o sin operación.</summary>
    public void CancelCurrent()
    {
        try
        {
            Volatile.Read(ref _currentCts)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // El CTS se ha eliminado antes de que terminara la operación: nada que cancelar.
        }
    }

    /// <summary>
    /// Crea un comando que solo se habilita cuando no se está ejecutando, sin actualizaciones en bucle.
    /// </summary>
    protected IAsyncRelayCommand CreateGuardedCommand(Func<CancellationToken, Task> execute)
    {
        string actionName = GetType().Name + "." + ActionNames.Describe(execute.Method.Name);
        // The can-execute predicate reads the field directly; it is re-evaluated only through
        // NotifyGuardedCommands, which is why every command is added to the list.
        var command = new AsyncRelayCommand(ct =>
        {
            ActionTrail.Shared.Record($"Comando {actionName}");
            return execute(ct);
        }, () => !_isExecuting);
        _guardedCommands.Add(command);
        return command;
    }

    protected IRelayCommand CreateGuardedCommand(Action execute)
    {
        string actionName = GetType().Name + "." + ActionNames.Describe(execute.Method.Name);
        var command = new RelayCommand(() =>
        {
            ActionTrail.Shared.Record($"Comando {actionName}");
            execute();
        }, () => !_isExecuting);
        _guardedCommands.Add(command);
        return command;
    }

    protected void TrackCommand(IRelayCommand command) => _guardedCommands.Add(command);

    protected void NotifyGuardedCommands()
    {
        // A true result means this thread has no live dispatcher or is not the UI thread, so the
        // notification is posted; otherwise it runs inline.
        if (ShouldDispatchOnCurrentThread())
        {
            DispatchToUi(NotifyGuardedCommandsCore);
            return;
        }

        NotifyGuardedCommandsCore();
    }

    private void NotifyGuardedCommandsCore()
    {
        // NotifyCanExecuteChanged can raise handlers that set IsExecuting again; the guard stops
        // that re-entry, and a refused entry simply skips this round.
        if (!_notifyGuard.TryEnter(out ReentrancyGuard.Scope scope))
        {
            return;
        }

        using (scope)
        {
            foreach (IRelayCommand command in _guardedCommands)
            {
                command.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Despachador de UI reutilizable: usa <see cref="IUiDispatcher"/> si hay uno
    /// inyectado; si no, espera de forma segura y observable a que el hilo de UI pueda procesar la acción.
    /// </summary>
    protected Task DispatchToUiAsync(Action action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (_uiDispatcher is not null)
        {
            return _uiDispatcher.InvokeAsync(action, cancellationToken);
        }

        // Con la app cerrándose no hay UI ni cola que procesar: se descarta la acción.
        if (App.IsShuttingDown)
        {
            return Task.CompletedTask;
        }

        // A thread with its own live dispatcher runs the action inline; one whose dispatcher is
        // shutting down drops it.
        var currentDispatcher = System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
        if (currentDispatcher is not null)
        {
            if (currentDispatcher.HasShutdownStarted || currentDispatcher.HasShutdownFinished)
            {
                return Task.CompletedTask;
            }

            action();
            return Task.CompletedTask;
        }

        if (App.HasStarted)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return Task.CompletedTask;
            }

            if (dispatcher.HasShutdownStarted
                || dispatcher.HasShutdownFinished
                || !dispatcher.Thread.IsAlive)
            {
                return Task.CompletedTask;
            }

            // On the UI thread the action runs synchronously; from another thread it is queued at
            // Background priority and the returned task completes once the action has run.
            return dispatcher.CheckAccess()
                ? InvokeAction()
                : InvokeSafeWpfAsync(dispatcher, action, cancellationToken);

            Task InvokeAction()
            {
                action();
                return Task.CompletedTask;
            }
        }

        // Before the app has started there is no UI thread to marshal to, so the action runs on
        // the caller's thread.
        action();
        return Task.CompletedTask;
    }

    protected void DispatchToUi(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (_uiDispatcher is not null)
        {
            _uiDispatcher.Post(action, Logger);
            return;
        }

        Task task = DispatchToUiAsync(action);
        // Only a task that has already failed can be checked here; actions queued to the UI thread
        // are not awaited, so their later failures are not seen.
        if (task.IsFaulted)
        {
            Logger.Warn("Error controlado en DispatchToUi", task.Exception?.GetBaseException());
        }
    }

    /// <summary>
    /// Returns true when the caller must marshal to the UI: during shutdown, with an injected
    /// dispatcher off a dispatcher thread, or on a non-UI thread while the app runs.
    /// </summary>
    protected bool ShouldDispatchOnCurrentThread()
    {
        // Con la app cerrándose se delega en DispatchToUi, que descarta la acción sin
        // re-entrar en el Dispatcher.
        if (App.IsShuttingDown)
        {
            return true;
        }

        var currentDispatcher = System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
        if (currentDispatcher is not null && !currentDispatcher.HasShutdownStarted && !currentDispatcher.HasShutdownFinished)
        {
            return false;
        }

        if (_uiDispatcher is not null)
        {
            return true;
        }

        if (App.HasStarted)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null
                && dispatcher.Thread.IsAlive
                && !dispatcher.HasShutdownStarted
                && !dispatcher.HasShutdownFinished)
            {
                return !dispatcher.CheckAccess();
            }
        }

        return false;
    }

    private static async Task InvokeSafeWpfAsync(
        System.Windows.Threading.Dispatcher dispatcher,
        Action action,
        CancellationToken cancellationToken)
    {
        try
        {
            await dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background, cancellationToken)
                .Task
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested
            && (App.IsShuttingDown || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
        {
            // Durante cierre/limpieza controlada este trabajo puede dejar de tener dispatcher vivo.
            // Tragar la cancelación propia del Dispatcher evita cascadas no observadas.
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
            && (App.IsShuttingDown || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
        {
            // Variante general de la misma cancelación controlada en shutdown.
        }
    }

    /// <summary>
    /// Ejecuta <paramref name="operation"/> de forma exclusiva: si ya hay una en curso devuelve false sin ejecutar,
    /// si no fija <see cref="IsExecuting"/>, captura errores y publica el resultado en <see cref="StatusText"/>.
    /// </summary>
    /// <remarks>
    /// Destino <b>estándar</b>: todo ViewModel con una sola acción larga principal debe orquestarla con este
    /// helper en lugar de replicar el patrón a mano.
    /// </remarks>
    protected async Task<bool> RunExclusiveAsync(
        Func<CancellationToken, Task> operation,
        string errorPrefix,
        CancellationToken cancellationToken = default,
        Action<Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // The compare-exchange from 0 to 1 is the single gate for exclusivity: a second caller
        // loses the race and gets false without running, so IsExecuting alone is never relied on,
        // since it is set later and on the UI thread.
        if (Interlocked.CompareExchange(ref _executionState, 1, 0) != 0)
        {
            return false;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Published for CancelCurrent, which may run on another thread; the linked source cancels
        // both on the caller's token and on CancelCurrent.
        Volatile.Write(ref _currentCts, linked);

        string actionName = GetType().Name + "." + ActionNames.Describe(operation.Method.Name);
        ActionTrail.Shared.Record($"Inicio {actionName}");

        try
        {
            // The flag is set through the dispatcher before the operation starts, so guarded
            // commands are disabled on the UI thread first.
            await DispatchToUiAsync(() => IsExecuting = true).ConfigureAwait(true);
            // Awaiting with ConfigureAwait(true) lets the operation's continuations resume on the
            // UI context when the caller started there.
            await operation(linked.Token).ConfigureAwait(true);
            ActionTrail.Shared.Record($"Fin {actionName}");
            return true;
        }
        catch (OperationCanceledException)
        {
            ActionTrail.Shared.Record($"Cancelada {actionName}");
            await DispatchToUiAsync(() => StatusText = "Operación cancelada.").ConfigureAwait(false);
            return false;
        }
        catch (Exception ex)
        {
            ActionTrail.Shared.Record($"Error en {actionName}");
            Logger.Error(errorPrefix, ex);
            await DispatchToUiAsync(() =>
            {
                StatusText = $"{errorPrefix} {ex.Message}";
                onError?.Invoke(ex);
            }).ConfigureAwait(false);
            return false;
        }
        finally
        {
            try
            {
                // Resetting the flag may itself fail while the app is closing; that failure is
                // only logged so the inner finally still frees the gate.
                await DispatchToUiAsync(() => IsExecuting = false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error controlado al restablecer IsExecuting.", ex);
            }
            finally
            {
                // Cleared before the state is reset, so a new run never sees the previous CTS,
                // which is disposed when the using scope ends.
                Volatile.Write(ref _currentCts, null);
                Interlocked.Exchange(ref _executionState, 0);
            }
        }
    }
}
