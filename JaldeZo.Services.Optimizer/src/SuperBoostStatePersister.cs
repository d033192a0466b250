using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Mantiene la correspondencia entre el estado en memoria de Super Boost y su copia en
/// <see cref="ISuperBoostStateStore"/>: se llama a <see cref="Save"/> tras cada transición que debe
/// sobrevivir a un corte, y a <see cref="Clear"/> cuando ya no hay nada que revertir.
/// Es thread-safe: un lock mantiene el archivo coherente con el estado aunque se guarde/borre desde varios hilos.
/// </summary>
internal sealed class SuperBoostStatePersister
{
    private readonly ISuperBoostStateStore _store;
    private readonly Func<DateTime> _clock;
    private readonly string _appVersion;
    private readonly object _lock = new();
    private readonly List<SuperBoostProcessState> _tracked = [];
    private BoostState? _current;

    public SuperBoostStatePersister(ISuperBoostStateStore store, Func<DateTime>? clock = null)
    {
        _store = store;
        _clock = clock ?? (() => DateTime.UtcNow);
        _appVersion = typeof(SuperBoostStatePersister).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }

    /// <summary>Lectura directa del estado guardado.</summary>
    public SuperBoostStateLoadResult Load() => _store.Load();

    public string? Save(BoostState state)
    {
        lock (_lock)
        {
            // The state is replaced before writing, so later Track and Untrack calls persist this
            // state even if this save fails.
            _current = state;
            return WriteLocked();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _current = null;
            _tracked.Clear();
            _store.Delete();
        }
    }

    /// <summary>Vacía solo la cola de procesos.</summary>
    public void ClearTracked()
    {
        lock (_lock) { _tracked.Clear(); }
    }

    public void Track(SuperBoostProcessState process)
    {
        lock (_lock)
        {
            // Any older entry with the same PID is dropped first, so a reused PID never leaves two
            // entries.
            _tracked.RemoveAll(p => p.ProcessId == process.ProcessId); // un PID se reutiliza tras salir
            _tracked.Add(process);
            WriteLocked();
        }
    }

    public void Untrack(int processId)
    {
        lock (_lock)
        {
            // Nothing is written when the PID was not tracked, which avoids a needless disk write.
            if (_tracked.RemoveAll(p => p.ProcessId == processId) > 0) WriteLocked();
        }
    }

    private string? WriteLocked()
    {
        // Before the first Save there is nothing to persist, so tracking alone never creates the
        // file.
        if (_current is null) return null;
        if (!_current.HasPending)
        {
            // With nothing left to revert, the file is removed instead of keeping an empty state
            // that would trigger a recovery.
            _store.Delete();
            return null;
        }
        var persisted = SuperBoostStateMapper.ToPersisted(_current, _tracked.ToList(), _clock(), _appVersion);
        // A null result means the save succeeded; a failure always yields a non-null message.
        return _store.TrySave(persisted, out var error) ? null : error ?? "Error desconocido al guardar.";
    }
}
