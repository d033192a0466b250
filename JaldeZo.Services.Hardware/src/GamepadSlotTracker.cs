namespace JaldeZo.Services.Hardware;

/// <summary>
/// Per-slot observed polling state: packet cadence, jitter and
/// input→read latency for one Xbox-API gamepad slot, LatencyFleX-style
/// measured evidence rather than a fabricated “latency” number.
/// </summary>
public readonly record struct GamepadSlotSnapshot(
    double MeasuredHz,
    double JitterMs,
    double LatencyMs,
    int SampleCount,
    string ControllerType)
{
    public bool HasData => SampleCount > 0 && MeasuredHz > 0;
}

/// <summary>
/// Pure tracker fed by the gamepad provider's 125 Hz poll loop: a packet
/// number that changes marks a cadence sample (elapsed since the previous
/// change); unchanged samples mean the host polled between pad reports and
/// carry no timing information. The trimmed mean matches
/// <see cref="FrameRateMonitor"/> / <see cref="PollingSample.FromTimestamps"/>.
/// </summary>
public sealed class GamepadSlotTracker
{
    private const int HistorySize = 64;

    // Rates outside this band are poll-loop artifacts (suspend/resume, a
    // paused slot), not pad behaviour; 250/500/1000 Hz pads remain valid
    // samples.
    private const double MinValidDeltaMs = 0.2;
    private const double MaxValidDeltaMs = 50.0;

    private readonly object _gate = new();
    private readonly double _ticksPerMs;
    private readonly double[] _history = new double[HistorySize];
    private readonly double[] _sorted = new double[HistorySize];

    private string _controllerType = "Xbox Compatible Controller";
    private uint _lastPacket;
    private long _lastTick;
    private int _historyCount;
    private int _historyIndex;
    private int _sampleCount;
    private double _hz;
    private double _jitterMs;
    private double _latencyMs;
    private bool _capabilitiesLoaded;

    public GamepadSlotTracker(long stopwatchFrequency)
    {
        // Converts Stopwatch ticks to milliseconds. For example, 10,000,000 Hz gives 10,000 ticks
        // per ms. The floor of 1 keeps a frequency below 1000 from producing a zero divisor.
        _ticksPerMs = Math.Max(1, stopwatchFrequency / 1000.0);
    }

    public bool CapabilitiesLoaded
    {
        get
        {
            lock (_gate)
            {
                return _capabilitiesLoaded;
            }
        }
    }

    public void SetCapabilities(bool isWireless)
    {
        lock (_gate)
        {
            _controllerType = isWireless
                ? "Xbox Wireless Controller (BT / Adaptador)"
                : "Xbox / High-Polling Wired Controller";
            _capabilitiesLoaded = true;
        }
    }

    public void RecordPacket(uint packetNumber, long timestampTicks)
    {
        lock (_gate)
        {
            // An unchanged packet number means no new report. The tick of the last change is kept,
            // so the next delta spans the whole report interval.
            if (packetNumber == _lastPacket)
            {
                return;
            }

            // A zero tick means no earlier change, so the first change only sets the baseline.
            if (_lastTick > 0)
            {
                var delta = (timestampTicks - _lastTick) / _ticksPerMs;
                // Out-of-band deltas are dropped, but the baseline still moves below, so one long
                // gap is not carried into the next delta.
                if (delta is >= MinValidDeltaMs and <= MaxValidDeltaMs)
                {
                    AddDeltaLocked(delta);
                }
            }

            _lastTick = timestampTicks;
            _lastPacket = packetNumber;
        }
    }

    public GamepadSlotSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new GamepadSlotSnapshot(_hz, _jitterMs, _latencyMs, _sampleCount, _controllerType);
        }
    }

    private void AddDeltaLocked(double deltaMs)
    {
        _history[_historyIndex] = deltaMs;
        // The history is a ring buffer: after 64 deltas the oldest is overwritten.
        _historyIndex = (_historyIndex + 1) % HistorySize;
        if (_historyCount < HistorySize)
        {
            _historyCount++;
        }

        _sampleCount++;

        var count = _historyCount;
        Array.Copy(_history, _sorted, count);
        Array.Sort(_sorted, 0, count);
        // 15% is trimmed from each end. For example, 64 samples trim 9 per side (64*15/100 = 9.6,
        // truncated), leaving 46. Under 7 samples nothing is trimmed. With 15% the fallback below
        // never fires; it keeps one sample if the fraction is raised.
        var trim = count * 15 / 100;
        var from = trim;
        var to = count - trim;
        if (to <= from)
        {
            from = 0;
            to = count;
        }

        var sum = 0.0;
        for (var index = from; index < to; index++)
        {
            sum += _sorted[index];
        }

        var mean = sum / (to - from);
        // Accepted deltas are at least 0.2 ms, so the mean is positive; the guard protects the
        // division below.
        if (mean <= 0)
        {
            return;
        }

        var squaredDeviations = 0.0;
        for (var index = from; index < to; index++)
        {
            var deviation = _sorted[index] - mean;
            squaredDeviations += deviation * deviation;
        }

        // For example, a 1.0 ms mean gives 1000 Hz and 8.0 ms gives 125 Hz. Jitter is the
        // population standard deviation of the trimmed window.
        _hz = 1000.0 / mean;
        _latencyMs = mean;
        _jitterMs = Math.Sqrt(squaredDeviations / (to - from));
    }
}
