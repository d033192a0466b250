using System.Runtime.CompilerServices;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Registro circular de las últimas acciones del usuario: navegación, clics y comandos.
/// Captura en memoria siempre; si hay un <see cref="ActionLogFile"/> ligado, cada acción se
/// añade también al registro persistente.
/// </summary>
public sealed class ActionTrail
{
    /// <summary>Capacidad por defecto: últimas 40 acciones.</summary>
    public const int DefaultCapacity = 40;

    /// <summary>Etiqueta de la pestaña activa cuando ninguna se ha abierto.</summary>
    public const string NoneText = "(ninguna)";

    private const int MaxEntryLength = 120;

    private readonly string[] _entries;
    private readonly DateTime[] _times;
    private readonly Func<DateTime> _now;
    private readonly object _gate = new();

    /// <summary>
    /// volatile because AttachLog may run on a different thread from Record, which reads _log
    /// without a lock.
    /// </summary>
    private volatile ActionLogFile? _log;
    private int _next;
    private int _count;
    private volatile string _activeTab = NoneText;
    private volatile string _lastEntry = NoneText;

    public ActionTrail(int capacity = DefaultCapacity, Func<DateTime>? now = null)
    {
        // At least one slot, so the modulo in Record and SnapshotLocked never divides by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _entries = new string[capacity];
        _times = new DateTime[capacity];
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>Registro global compartido por los ViewModels y el composition root.</summary>
    public static ActionTrail Shared { get; } = new();

    /// <summary>Pestaña activa (para el latido).</summary>
    public string ActiveTab => _activeTab;

    /// <summary>Última entrada formateada (para el latido).</summary>
    public string LastEntry => _lastEntry;

    /// <summary>Liga el registro persistente; las entradas previas quedan en memoria.</summary>
    public void AttachLog(ActionLogFile log) => _log = log;

    /// <summary>Navegación a una pestaña: registra la acción <c>Navegar a &lt;id&gt;</c> y la marca activa.</summary>
    public void RecordNavigation(string tabId)
    {
        // Blank ids show as NoneText in the heartbeat. The recorded action keeps the raw id.
        _activeTab = string.IsNullOrWhiteSpace(tabId) ? NoneText : tabId;
        Record("Navegar a " + tabId);
    }

    /// <summary>Comando ejecutado: <c>owner.Comando</c>, o <c>owner.Metodo.lambda</c> para lambdas.</summary>
    public void RecordCommand(string owner, string name) => Record(owner + "." + ActionNames.Describe(name));

    /// <summary>Anota una acción libre (clic, comando).</summary>
    public void Record(string action)
    {
        if (string.IsNullOrWhiteSpace(action)) return;
        // Long actions are cut to 120 characters both in memory and in the persistent log.
        string text = action.Length > MaxEntryLength ? action[..MaxEntryLength] : action;
        DateTime now = _now();
        lock (_gate)
        {
            _entries[_next] = text;
            _times[_next] = now;
            // Ring buffer: once full, each new entry overwrites the oldest. With capacity 40,
            // after 45 records _next is 5 and slots 0–4 hold the newest five.
            _next = (_next + 1) % _entries.Length;
            if (_count < _entries.Length) _count++;
        }
        _lastEntry = $"{now:HH:mm:ss.fff} {text}";
        // Runs outside _gate, so file I/O never holds up snapshots. ActionLogFile serializes
        // itself.
        _log?.Append(now, _activeTab, text);
    }

    /// <summary>Instantánea en orden cronológico (antiguo a reciente), para el informe.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
        {
            return SnapshotLocked();
        }
    }

    /// <summary>
    /// Instantánea acotada: espera a lo sumo <paramref name="millisecondsTimeout"/> ms a que
    /// quede libre el registro. Devuelve null si vence el plazo.
    /// </summary>
    public IReadOnlyList<string>? TrySnapshot(int millisecondsTimeout)
    {
        // Used where blocking is not acceptable, such as a failure path. The timeout follows
        // Monitor.TryEnter rules, so Infinite waits forever.
        if (!Monitor.TryEnter(_gate, millisecondsTimeout)) return null;
        try
        {
            return SnapshotLocked();
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    private List<string> SnapshotLocked()
    {
        var result = new List<string>(_count);
        // Until the ring is full the oldest entry is in slot 0. After that it is the slot Record
        // will write next.
        int start = _count < _entries.Length ? 0 : _next;
        for (int i = 0; i < _count; i++)
        {
            int index = (start + i) % _entries.Length;
            result.Add($"{_times[index]:HH:mm:ss.fff} {_entries[index]}");
        }
        return result;
    }
}
