/*
 * Collects capture statistics under one lock, using tick values supplied by the caller and
 * converted to microseconds with the frequency given to the constructor. Each WM_INPUT batch is
 * bracketed by BeginWmInput and EndWmInput, with AddReports calls in between. From these calls the
 * collector derives reports per batch, processing time per batch, gaps between batch starts, and
 * motion reports per whole second. Buffer-read calls and error codes are tallied on their own.
 * Snapshot copies the state into a RawInputCaptureDiagnostics, and Reset returns it to its
 * starting values.
 */
using System;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Mide el coste de entrega desde WM_INPUT y cuenta los informes recibidos por origen.
/// </summary>
public sealed class CaptureDiagnosticsCollector
{
    /// <summary>
    /// A gap longer than 100,000 µs counts as an idle break and does not enter the gap histogram,
    /// so pauses between activity stay out of its mean and percentile.
    /// </summary>
    private const double IdleGapUs = 100_000;
    private const int BucketCount = 5;
    /// <summary>
    /// RecordError counts this code separately; every other code goes to _otherErrors.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    private readonly double _ticksPerMicrosecond;
    private readonly long _ticksPerSecond;
    private readonly object _gate = new();
    private readonly long[] _batchBuckets = new long[BucketCount];
    private readonly LogHistogram _processUs = new();
    private readonly LogHistogram _gapUs = new();
    private long _wmInput, _total, _motion, _single, _buffer;
    private long _bufferCalls, _bufferEmpty, _insufficient, _otherErrors;
    private int _lastError;
    private long _idleBreaks;
    /// <summary>
    /// _lastBeginTick of -1 means no batch has started yet, so the first BeginWmInput records no
    /// gap.
    /// </summary>
    private long _lastBeginTick = -1, _beginTick, _batchReports;
    /// <summary>
    /// _secondId of -1 means no second has been opened; _secondMotion accumulates motion for the
    /// currently open second.
    /// </summary>
    private long _secondId = -1, _secondMotion, _lastSecondMotion, _peakSecondMotion;

    public CaptureDiagnosticsCollector(long ticksPerSecond)
    {
        // Clamped to at least 1 so the per-second index never divides by zero; for example,
        // 10,000,000 ticks per second gives 10 ticks per microsecond.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _ticksPerMicrosecond = _ticksPerSecond / 1_000_000.0;
    }

    public void BeginWmInput(long tick)
    {
        lock (_gate)
        {
            _wmInput++;
            // Clears the per-batch report count that EndWmInput later buckets.
            _batchReports = 0;
            _beginTick = tick;
            // At 10 ticks per µs, a begin 5,000 ticks after the previous one records a 500 µs gap.
            if (_lastBeginTick >= 0) RecordGap(tick - _lastBeginTick);
            _lastBeginTick = tick;
        }
    }

    public void AddReports(long tick, RawReadSource source, int total, int motion)
    {
        // A zero or negative total is ignored entirely, so its motion is not added and the
        // per-second window does not advance.
        if (total <= 0) return;
        lock (_gate)
        {
            _total += total;
            _motion += motion;
            _batchReports += total;
            // Any source other than Single is counted as a buffer read.
            if (source == RawReadSource.Single) _single += total; else _buffer += total;
            AddToSecond(tick, motion);
        }
    }

    public void EndWmInput(long tick)
    {
        lock (_gate)
        {
            // For example, 3 reports land in bucket 1; 0 or 1 reports land in bucket 0; more than
            // 64 reports land in bucket 4.
            _batchBuckets[BucketOf(_batchReports)]++;
            // A negative elapsed time is clamped to 0 before it is rounded to whole microseconds.
            _processUs.Add((long)Math.Round(Math.Max(0, tick - _beginTick) / _ticksPerMicrosecond));
        }
    }

    public void RecordBufferCall(uint blocks)
    {
        lock (_gate)
        {
            // Calls that return zero blocks are counted only as empty calls, not in _bufferCalls.
            if (blocks == 0) _bufferEmpty++; else _bufferCalls++;
        }
    }

    public void RecordError(int code)
    {
        lock (_gate)
        {
            if (code == ErrorInsufficientBuffer) _insufficient++; else _otherErrors++;
            _lastError = code;
        }
    }

    public RawInputCaptureDiagnostics Snapshot()
    {
        lock (_gate)
        {
            // The peak includes the still-open second, so a burst in progress shows up before its
            // second closes.
            return new RawInputCaptureDiagnostics
            {
                WmInputCount = _wmInput,
                TotalReports = _total,
                MotionReports = _motion,
                NoMotionReports = _total - _motion,
                SingleReadReports = _single,
                BufferReadReports = _buffer,
                BufferCalls = _bufferCalls,
                BufferEmptyCalls = _bufferEmpty,
                BatchSizeHistogram = (long[])_batchBuckets.Clone(),
                InsufficientBufferErrors = _insufficient,
                OtherErrors = _otherErrors,
                LastErrorCode = _lastError,
                ProcessTimeUs = Stats(_processUs),
                BatchGapUs = Stats(_gapUs),
                IdleBreaks = _idleBreaks,
                LastSecondMotionReports = _lastSecondMotion,
                PeakSecondMotionReports = Math.Max(_peakSecondMotion, _secondMotion)
            };
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            Array.Clear(_batchBuckets);
            _processUs.Reset();
            _gapUs.Reset();
            _wmInput = _total = _motion = _single = _buffer = 0;
            _bufferCalls = _bufferEmpty = _insufficient = _otherErrors = _idleBreaks = 0;
            _lastError = 0;
            _beginTick = 0;
            _lastBeginTick = -1;
            _batchReports = 0;
            _secondId = -1;
            _secondMotion = _lastSecondMotion = _peakSecondMotion = 0;
        }
    }

    private void RecordGap(long ticks)
    {
        var microseconds = ticks / _ticksPerMicrosecond;
        if (microseconds > IdleGapUs) _idleBreaks++;
        else _gapUs.Add((long)Math.Round(microseconds));
    }

    private void AddToSecond(long tick, int motion)
    {
        var id = tick / _ticksPerSecond;
        if (_secondId < 0) _secondId = id;
        if (id != _secondId)
        {
            _peakSecondMotion = Math.Max(_peakSecondMotion, _secondMotion);
            // _lastSecondMotion takes the closed second's count only when the new second follows
            // it directly. Example: the counts for second 5 carry over when data arrives in second
            // 6, but arriving in second 8 sets it to 0 because seconds 6 and 7 had no reports.
            _lastSecondMotion = id == _secondId + 1 ? _secondMotion : 0;
            _secondId = id;
            _secondMotion = 0;
        }
        _secondMotion += motion;
    }

    /// <summary>
    /// The bucket upper bounds are 1, 4, 16 and 64 reports; anything above 64 goes to the last
    /// bucket.
    /// </summary>
    private static int BucketOf(long reports) => reports switch
    {
        <= 1 => 0,
        <= 4 => 1,
        <= 16 => 2,
        <= 64 => 3,
        _ => 4
    };

    /// <summary>
    /// The 99th percentile comes from the histogram together with its count, mean and max.
    /// </summary>
    private static TimingStats Stats(LogHistogram h) =>
        new(h.Count, h.Mean, h.Max, h.Percentile(0.99));
}
