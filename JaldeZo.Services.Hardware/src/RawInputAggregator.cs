using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Sink de rafagas de reportes para un dispositivo.
/// </summary>
public interface IRawReportSink
{
    void OnReport(nint device, RawDeviceKind kind, int reportCount, bool hasMotion);

    /// <summary>
    /// Desplazamiento de un dispositivo de puntero. Por defecto no hace nada.
    /// </summary>
    void OnMouseMotion(nint device, long counts, bool absolute) { }
}

/// <summary>
/// Descripcion legible de un dispositivo detectado.
/// </summary>
public readonly record struct RawDeviceDescription(string Name, string ShortName, RawDeviceKind Kind);

/// <summary>
/// Agrega los reportes de Raw Input por dispositivo para calcular la tasa de sondeo efectiva.
/// Es la pieza de logica que realmente se ejercita al deslizar el raton o usar el teclado.
/// </summary>
public sealed class RawInputAggregator : IRawReportSink
{
    private readonly object _gate = new();
    private readonly Dictionary<nint, Tracker> _trackers = new();
    private readonly IRawDeviceCatalog _catalog;
    private readonly Func<long> _clock;
    private readonly long _ticksPerSecond;
    private readonly BatchSink _batchSink;
    // Conmutador de captura: mientras vale true no se anotan reportes ni desplazamientos.
    private volatile bool _paused;

    public RawInputAggregator(IRawDeviceCatalog catalog, Func<long> clock, long ticksPerSecond)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _ticksPerSecond = ticksPerSecond;
        _batchSink = new BatchSink(this);
        Diagnostics = new CaptureDiagnosticsCollector(ticksPerSecond);
    }

    /// <summary>
    /// Registro de cuándo se drenan los dispositivos y cuánto se tarda.
    /// </summary>
    public CaptureDiagnosticsCollector Diagnostics { get; }

    /// <summary>Marca el inicio de un drenado de dispositivos (WM_INPUT).</summary>
    public void BeginWmInput() => Diagnostics.BeginWmInput(_clock.Invoke());

    /// <summary>Marca el final del drenado en curso.</summary>
    public void EndWmInput() => Diagnostics.EndWmInput(_clock.Invoke());

    public void OnReport(nint device, RawDeviceKind kind, int reportCount, bool hasMotion) => Record(device, kind, reportCount, hasMotion, _clock());

    public void OnMouseMotion(nint device, long counts, bool absolute) => RecordMotion(device, counts, absolute, _clock());

    /// <summary>
    /// Decodifica un bufer de entrada bruta y vuelca el resultado al agregador.
    /// El resultado global se registra una sola vez por bufer, no por cada reporte; el
    /// resultado por dispositivo se registra dentro del parser, que conoce el manejador.
    /// </summary>
    public int Process(ReadOnlySpan<byte> data, int maxBlocks, Span<int> offsets = default, RawReadSource source = RawReadSource.Buffer)
    {
        // The tick is read once per buffer, so every report and motion sample decoded from it
        // shares the same timestamp.
        var tick = _clock();
        lock (_gate)
        {
            // Campos reutilizados, no objeto nuevo por bufer: la pareja cola/contador se vacía
            // aquí y el sumidero anota durante el Parse. Cero asignaciones en el camino caliente.
            _batchSink.Tick = tick;
            _batchSink.ResetCounts();
            // Parse calls back into the batch sink, which calls Record and RecordMotion; those
            // take the same lock again, which works because Monitor locks are reentrant on the
            // same thread.
            var count = RawInputParser.Parse(data, maxBlocks, _batchSink, offsets);
            // En pausa no se anota NADA, ni siquiera al colector: la actividad ajena a la
            // medición ahogaría la búsqueda del pico real.
            if (!_paused)
                Diagnostics.AddReports(tick, source, _batchSink.Total, _batchSink.Motion);
            return count;
        }
    }

    /// <summary>Dispositivos vistos, ordenados por actividad reciente descendente.</summary>
    public IReadOnlyList<DevicePollingInfo> GetDevices()
    {
        // The time is read before taking the lock, so the snapshots are computed against a moment
        // that may come slightly before the lock is acquired.
        var now = _clock();
        lock (_gate)
            return _trackers.Values
                .OrderByDescending(t => t.LastTick)
                .Select(t => Describe(t, now))
                .ToList();
    }

    /// <summary>Fuente con actividad más reciente del tipo indicado, o <c>null</c>.</summary>
    public DevicePollingInfo? GetActive(PollingDeviceKind kind)
    {
        var now = _clock();
        lock (_gate)
        {
            Tracker? best = null;
            foreach (var tracker in _trackers.Values)
            {
                if (ToKind(tracker.Description.Kind) != kind) continue;
                // Ties keep the first tracker found, so the dictionary order settles which one is
                // picked.
                if (best is null || tracker.LastTick > best.LastTick) best = tracker;
            }
            return best is null ? null : Describe(best, now);
        }
    }

    public void RemoveDevice(nint device)
    {
        lock (_gate) _trackers.Remove(device);
    }

    /// <summary>Suspende o reanuda la anotación de reportes.</summary>
    public void SetCapturePaused(bool paused) => _paused = paused;

    public void Reset()
    {
        // Diagnostics is reset outside the lock, so a concurrent Process can add a sample between
        // the two clears.
        lock (_gate) _trackers.Clear();
        Diagnostics.Reset();
    }

    /// <summary>
    /// Olvida únicamente las fuentes de un tipo (ratón o mando). Prepara una prueba nueva
    /// sin descartar la actividad del otro tipo, que puede seguir en uso.
    /// </summary>
    public void Reset(PollingDeviceKind kind)
    {
        lock (_gate)
        {
            // The keys are copied with ToList before removal, because removing from a dictionary
            // while enumerating it throws.
            foreach (var handle in _trackers
                         .Where(pair => ToKind(pair.Value.Description.Kind) == kind)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                _trackers.Remove(handle);
            }
        }
    }

    private void Record(nint device, RawDeviceKind kind, int reportCount, bool hasMotion, long tick)
    {
        // Ni envíos vacíos ni reportes de ratón sin desplazamiento: no se guardan como fuentes.
        if (reportCount <= 0 || (kind == RawDeviceKind.Mouse && !hasMotion)) return;

        lock (_gate)
        {
            if (!_trackers.TryGetValue(device, out var tracker))
            {
                // The catalog is asked only once per handle; the description stays fixed until the
                // device is removed or reset.
                tracker = new Tracker(device, _catalog.Describe(device, kind), _ticksPerSecond);
                _trackers[device] = tracker;
            }
            tracker.Counter.Record(tick, reportCount);
            tracker.LastTick = tick;
        }
    }

    private void RecordMotion(nint device, long counts, bool absolute, long tick)
    {
        lock (_gate)
        {
            // Solo se anota el desplazamiento de dispositivos ya dados de alta por Record.
            if (!_trackers.TryGetValue(device, out var tracker)) return;
            if (absolute) tracker.Motion.AddAbsolute();
            else tracker.Motion.AddRelative(tick, counts);
        }
    }

    private static DevicePollingInfo Describe(Tracker tracker, long now)
    {
        var snap = tracker.Counter.Snapshot(now);
        var kind = tracker.Description.Kind;
        return new DevicePollingInfo(
            Id: $"0x{tracker.Handle.ToInt64():X}",
            Name: tracker.Description.Name,
            ShortName: tracker.Description.ShortName,
            Kind: ToKind(kind),
            CurrentHz: snap.CurrentHz,
            AverageHz: snap.AverageHz,
            PeakHz: snap.PeakHz,
            TotalReports: snap.TotalReports,
            JitterMicroseconds: snap.JitterMicroseconds,
            IsActive: snap.IsActive,
            Source: kind == RawDeviceKind.Mouse ? MeasurementSource.RawInputMouse : MeasurementSource.RawInputHid)
        {
            Sustained1sHz = snap.Sustained1sHz,
            P95Hz = snap.P95Hz,
            NearMaxFraction = snap.NearMaxFraction,
            Motion = tracker.Motion.Snapshot(now),
        };
    }

    private static PollingDeviceKind ToKind(RawDeviceKind kind) => kind == RawDeviceKind.Mouse ? PollingDeviceKind.Mouse : PollingDeviceKind.Gamepad;

    private sealed class Tracker(nint handle, RawDeviceDescription description, long ticksPerSecond)
    {
        public nint Handle { get; } = handle;
        public RawDeviceDescription Description { get; } = description;
        public PollingWindowCounter Counter { get; } = new(ticksPerSecond);
        public MotionCountsAccumulator Motion { get; } = new(ticksPerSecond);
        public long LastTick { get; set; }
    }

    /// <summary>
    /// Dato por dispositivo de una rafaga, sin asignar. Lleva dos contadores: el total de
    /// reportes y el de los reportes que no son de ratón o traen desplazamiento.
    /// </summary>
    private sealed class BatchSink(RawInputAggregator owner) : IRawReportSink
    {
        private readonly RawInputAggregator _owner = owner;
        /// <summary>
        /// Public fields, not properties, so Process can set and reset them on every buffer without
        /// any allocation.
        /// </summary>
        public long Tick;
        public int Total;
        public int Motion;

        public void ResetCounts()
        {
            Total = 0;
            Motion = 0;
        }

        public void OnReport(nint device, RawDeviceKind kind, int reportCount, bool hasMotion)
        {
            if (reportCount > 0)
            {
                Total += reportCount;
                // Same filter as Record: a mouse report counts towards Motion only when it carries
                // movement, while keyboard reports always count.
                if (kind != RawDeviceKind.Mouse || hasMotion)
                    Motion += reportCount;
            }
            // The pause is checked per report here, so pausing in the middle of a buffer stops the
            // per-device recording from that point on, while the batch totals above still count
            // every report.
            if (!_owner._paused)
                _owner.Record(device, kind, reportCount, hasMotion, Tick);
        }

        public void OnMouseMotion(nint device, long counts, bool absolute)
        {
            if (!_owner._paused)
                _owner.RecordMotion(device, counts, absolute, Tick);
        }
    }
}
