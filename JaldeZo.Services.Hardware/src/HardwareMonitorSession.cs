using LibreHardwareMonitor.Hardware;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Dueña del único <see cref="Computer"/> del motor de sensores: lo abre en la primera consulta
/// y ejecuta las consultas de una en una en un hilo de pool. Si el motor no se puede abrir,
/// queda marcada como no disponible con el motivo, y cada consulta falla con él.
/// </summary>
public sealed class HardwareMonitorSession : IHardwareMonitorSession, IHardwareMonitorSessionStatus
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Computer? _computer;
    private volatile bool _unavailable;
    private volatile string? _lastFailure;

    public bool IsUnavailable => _unavailable;

    public string? LastFailure => _lastFailure;

    public async Task<T> ExecuteSessionAsync<T>(Func<Computer, T> query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => query(Open()), cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public Task ExecuteSessionAsync(Action<Computer> action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        return ExecuteSessionAsync<object?>(computer =>
        {
            action(computer);
            return null;
        }, cancellationToken);
    }

    public void Dispose()
    {
        _computer?.Close();
        _computer = null;
    }

    // A failed open is not retried: loading the sensor drivers again on every poll would repeat
    // the same failure.
    private Computer Open()
    {
        if (_computer is not null) return _computer;
        if (_unavailable) throw new InvalidOperationException(_lastFailure);
        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
        };
        try
        {
            computer.Open();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _lastFailure = ex.Message;
            _unavailable = true;
            throw;
        }
        return _computer = computer;
    }
}
