/*
 * Holds counters and timing statistics from observing Raw Input reports as an immutable snapshot,
 * plus two values derived from the stored counts.
 */
namespace JaldeZo.Core.Models;

/// <summary>
/// Neutral result of observing Raw Input data outside the pointer path.
/// </summary>
/// <remarks>The object is immutable after construction and safe to publish as a snapshot.</remarks>
public sealed record RawInputCaptureDiagnostics
{
    public static IReadOnlyList<string> BatchBucketLabels { get; } = ["1", "2-4", "5-16", "17-64", ">64"];
    public static RawInputCaptureDiagnostics Empty { get; } = new();

    public long WmInputCount { get; init; }
    public long TotalReports { get; init; }
    public long MotionReports { get; init; }
    public long NoMotionReports { get; init; }
    public long SingleReadReports { get; init; }
    public long BufferReadReports { get; init; }
    public long BufferCalls { get; init; }
    public long BufferEmptyCalls { get; init; }
    /// <summary>
    /// Defaults to one zeroed slot per entry in BatchBucketLabels, so slot i counts batches in the
    /// range named by label i.
    /// </summary>
    public IReadOnlyList<long> BatchSizeHistogram { get; init; } = new long[BatchBucketLabels.Count];
    public long InsufficientBufferErrors { get; init; }
    public long OtherErrors { get; init; }
    public int LastErrorCode { get; init; }
    public TimingStats ProcessTimeUs { get; init; } = TimingStats.Empty;
    public TimingStats BatchGapUs { get; init; } = TimingStats.Empty;
    public long IdleBreaks { get; init; }
    public long LastSecondMotionReports { get; init; }
    public long PeakSecondMotionReports { get; init; }

    public long ErrorCount => InsufficientBufferErrors + OtherErrors;
    /// <summary>
    /// Averages reports per WM_INPUT message, for example 300 reports over 100 messages gives 3.0.
    /// It returns 0 when no messages were counted, which avoids dividing by zero.
    /// </summary>
    public double MeanBatchSize => WmInputCount > 0 ? TotalReports / (double)WmInputCount : 0;
}
