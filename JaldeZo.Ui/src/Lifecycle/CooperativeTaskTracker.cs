namespace JaldeZo.Ui.Lifecycle;

/// <summary>
/// Registra tareas en vuelo para que pueda darse el cierre cooperativo: señalar el
/// token de cancelación y esperar el fin de las tareas antes de liberarlo. El
/// registro va protegido por un cerrojo porque se consulta desde el cierre.
/// </summary>
public sealed class CooperativeTaskTracker
{
    private readonly object _gate = new();
    private readonly HashSet<Task> _active = new();

    /// <summary>
    /// Registra la tarea dada y la desregistra al terminar, manteniendo el invariante
    /// de «tareas en vuelo». Una tarea ya terminada no se registra. Devuelve la misma
    /// tarea para un uso encadenado.
    /// </summary>
    public Task Track(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Fast path without taking the lock for tasks that already finished.
        if (task.IsCompleted)
        {
            return task;
        }

        lock (_gate)
        {
            // Rechecked under the lock because the task may finish between the first check and
            // acquiring it.
            if (!task.IsCompleted)
            {
                _active.Add(task);
                // Registered after Add so the removal can never run before the insertion; if the
                // task completes meanwhile, the continuation still runs and removes it.
                _ = task.ContinueWith(
                    static (finished, state) =>
                    {
                        // State is passed instead of capturing this so the lambda stays static and
                        // allocation-free.
                        var tracker = (CooperativeTaskTracker)state!;
                        lock (tracker._gate)
                        {
                            tracker._active.Remove(finished);
                        }
                    },
                    this,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }

        return task;
    }

    /// <summary>
    /// Libera la fuente de cancelación en cuanto terminan todas las tareas registradas,
    /// o de inmediato si no hay ninguna, y condiciona la liberación a ese fin en vez de
    /// que cada consumidor lo espere.
    /// </summary>
    public void DisposeWhenCompleted(CancellationTokenSource cts)
    {
        ArgumentNullException.ThrowIfNull(cts);

        Task[] pending;
        lock (_gate)
        {
            // Snapshot taken under the lock; tasks tracked after this point are not waited for.
            pending = _active.ToArray();
        }

        // No tasks in flight: dispose right away.
        if (pending.Length == 0)
        {
            // Tolerates a source that another path already disposed.
            try
            {
                cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        // WhenAll completes even if some tasks fault or are cancelled, so the source is disposed
        // in every case.
        _ = Task.WhenAll(pending).ContinueWith(
            static (_, state) =>
            {
                try
                {
                    ((CancellationTokenSource)state!).Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
            },
            cts,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
