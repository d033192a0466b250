namespace JaldeZo.Services.Hardware;

/// <summary>
/// Cuenta los reportes de un dispositivo en ventanas de 250 ms y de 1 s (los reportes llegan
/// en lotes sin marca de tiempo propia). Promedio: sólo las ventanas activas de los últimos
/// 5 s; pico: la ventana de 250 ms más llena; pico sostenido: la mejor ventana de 1 s; P95 y
/// fracción cercana al máximo: sobre las ventanas activas de 250 ms; jitter: variación del
/// intervalo medio entre ventanas activas. Puro y sin bloqueo: el agregador lo protege.
/// </summary>
public sealed class PollingWindowCounter
{
    private const int SlotsPerSecond = 4;
    private const int HistorySlots = 5 * SlotsPerSecond;
    private const int MaxActiveSlots = 2_400;
    private const double SlotMicroseconds = 1_000_000.0 / SlotsPerSecond;
    private const double NearMaxRatio = 0.9;

    private readonly long _slotTicks;
    private readonly long[] _ids = new long[HistorySlots];
    private readonly int[] _counts = new int[HistorySlots];
    private readonly Queue<int> _active = new();
    private long _openId = -1;
    private int _openCount;
    private long _total;
    private int _peakSlot;
    private long _bestSecond;

    public PollingWindowCounter(long ticksPerSecond)
    {
        _slotTicks = Math.Max(1, ticksPerSecond / SlotsPerSecond);
        Array.Fill(_ids, -1L);
    }

    /// <summary>Anota <paramref name="reports"/> reportes llegados en <paramref name="tick"/>.</summary>
    public void Record(long tick, int reports)
    {
        if (reports <= 0) return;
        var id = tick / _slotTicks;
        // A tick from an older window (clock read before the lock) is added to the open one.
        if (id > _openId)
        {
            CloseOpenSlot();
            _openId = id;
            _openCount = 0;
        }
        _openCount += reports;
        _total += reports;
    }

    /// <summary>Cifras a fecha de <paramref name="now"/>; la ventana en curso sólo cuenta cuando ya terminó.</summary>
    public PollingSnapshot Snapshot(long now)
    {
        var nowId = now / _slotTicks;
        var openDone = _openId >= 0 && _openId < nowId;

        var lastSecond = SecondEndingAt(nowId - 1);

        var recent = new List<int>(HistorySlots);
        for (var id = nowId - HistorySlots; id < nowId; id++)
        {
            var count = CountOf(id);
            if (count > 0) recent.Add(count);
        }

        var active = _active.ToList();
        if (openDone) active.Add(_openCount);
        var peakSlot = openDone ? Math.Max(_peakSlot, _openCount) : _peakSlot;
        var bestSecond = openDone ? Math.Max(_bestSecond, SecondEndingAt(_openId)) : _bestSecond;

        return new PollingSnapshot(
            CurrentHz: lastSecond,
            AverageHz: recent.Count > 0 ? recent.Average() * SlotsPerSecond : 0,
            PeakHz: peakSlot * SlotsPerSecond,
            TotalReports: _total,
            JitterMicroseconds: Jitter(recent),
            IsActive: _openId >= nowId - SlotsPerSecond,
            Sustained1sHz: bestSecond,
            P95Hz: Percentile95(active) * SlotsPerSecond,
            NearMaxFraction: NearMax(active));
    }

    private void CloseOpenSlot()
    {
        if (_openId < 0) return;
        var index = (int)(_openId % HistorySlots);
        _ids[index] = _openId;
        _counts[index] = _openCount;
        _peakSlot = Math.Max(_peakSlot, _openCount);
        _active.Enqueue(_openCount);
        if (_active.Count > MaxActiveSlots) _active.Dequeue();
        _bestSecond = Math.Max(_bestSecond, SecondEndingAt(_openId));
    }

    // Reports of the four 250 ms windows ending with window id (a skipped window counts as zero).
    private long SecondEndingAt(long id)
    {
        long sum = 0;
        for (var k = 0; k < SlotsPerSecond; k++) sum += CountOf(id - k);
        return sum;
    }

    private int CountOf(long id)
    {
        if (id < 0) return 0;
        if (id == _openId) return _openCount;
        var index = (int)(id % HistorySlots);
        return _ids[index] == id ? _counts[index] : 0;
    }

    // Population standard deviation of the mean report interval of each active window: a steady
    // 1000 Hz (250 reports per window) gives 0 µs.
    private static double Jitter(List<int> counts)
    {
        if (counts.Count < 2) return 0;
        var intervals = counts.Select(c => SlotMicroseconds / c).ToList();
        var mean = intervals.Average();
        return Math.Sqrt(intervals.Sum(i => (i - mean) * (i - mean)) / intervals.Count);
    }

    private static double Percentile95(List<int> counts)
    {
        if (counts.Count == 0) return 0;
        var sorted = counts.Order().ToList();
        return sorted[(int)Math.Ceiling(0.95 * sorted.Count) - 1];
    }

    private static double NearMax(List<int> counts)
    {
        if (counts.Count == 0) return 0;
        var max = counts.Max();
        return (double)counts.Count(c => c >= NearMaxRatio * max) / counts.Count;
    }
}
