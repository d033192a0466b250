using System.IO;
using System.Threading;

namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Una sola instancia de JaldeZo por sesión: un mutex con nombre la reserva y un evento con
/// nombre permite a una segunda copia pedir a la primera que traiga su ventana al frente.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string ActivationSuffix = ".Activar";

    private readonly string _name;
    private readonly Mutex? _mutex;
    private readonly EventWaitHandle? _activation;
    private readonly RegisteredWaitHandle? _activationWait;
    private bool _disposed;

    /// <param name="name">Nombre del mutex (ver <see cref="ResolveName"/>).</param>
    /// <param name="waitForPrevious">
    /// Espera a que una copia que se reinicia o actualiza libere el mutex antes de darse por segunda.
    /// </param>
    public SingleInstanceGuard(string name, TimeSpan waitForPrevious)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        try
        {
            _mutex = new Mutex(false, name);
        }
        catch (UnauthorizedAccessException)
        {
            // The lock exists but cannot be opened (an elevated copy holds it): another copy is running.
            return;
        }

        try
        {
            IsFirstInstance = _mutex.WaitOne(waitForPrevious);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing it; the mutex is ours now.
            IsFirstInstance = true;
        }

        if (!IsFirstInstance)
        {
            return;
        }

        try
        {
            _activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ActivationSuffix);
            _activationWait = ThreadPool.RegisterWaitForSingleObject(
                _activation, (_, _) => ActivationRequested?.Invoke(), null, Timeout.Infinite, executeOnlyOnce: false);
        }
        catch (PlatformNotSupportedException)
        {
            // Named events exist only on Windows; elsewhere a second copy just leaves.
        }
    }

    /// <summary>Si esta copia es la única abierta.</summary>
    public bool IsFirstInstance { get; }

    /// <summary>Una segunda copia pidió traer la ventana al frente. Llega en un hilo ajeno a la UI.</summary>
    public event Action? ActivationRequested;

    /// <summary>
    /// Nombre del mutex: el base, más el sufijo si lo hay (instancias paralelas de pruebas).
    /// </summary>
    public static string ResolveName(string baseName, string? suffix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseName);
        return string.IsNullOrWhiteSpace(suffix) ? baseName : baseName + "." + suffix.Trim();
    }

    /// <summary>Avisa a la copia abierta de que traiga su ventana al frente.</summary>
    public void SignalExistingInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(_name + ActivationSuffix, out var existing))
            {
                using (existing)
                {
                    existing.Set();
                }
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or IOException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _activationWait?.Unregister(null);
        _activation?.Dispose();
        if (IsFirstInstance)
        {
            try
            {
                _mutex!.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the owner: the handle close below frees it.
            }
        }

        _mutex?.Dispose();
    }
}
