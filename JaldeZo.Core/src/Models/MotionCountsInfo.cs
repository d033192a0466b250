namespace JaldeZo.Core.Models;

public sealed record MotionCountsInfo
{
    // Bucket layout: 6 buckets
    public static IReadOnlyList<string> BucketLabels { get; } = new[]
    {
        "1", "2", "3-4", "5-8", "9-16", ">16",
    };

    /// Total of Counts over all motion reports since observing started.
    public long MotionCountsTotal { get; init; }
    /// Motion reports since observing started.
    public long MotionReports { get; init; }
    /// Mean Counts per motion report — the primary signal.
    public double MeanCountsPerReport { get; init; }
    /// Counts rate over the last sample interval.
    public double CountsPerSecondLast { get; init; }
    /// Peak counts/s seen so far.
    public double CountsPerSecondPeak { get; init; }
    /// Representative report size.
    public double MedianCountsPerReport { get; init; }
    /// 6 buckets: reports of 1 / 2 / 3-4 / 5-8 / 9-16 / >16 counts.
    public IReadOnlyList<long> Histogram { get; init; } = new long[MotionCountsReader.Buckets];
    /// Absolute-mode reports since start — informational only.
    public long AbsoluteReports { get; init; }
    /// Fraction of reports that carry exactly one count.
    public double OneCountFraction =>
        MotionReports > 0 && Histogram.Count > 0
            ? (double)Histogram[0] / MotionReports
            : 0.0;
    /// True once at least one motion report was seen.
    public bool HasData => MotionReports > 0;

    /// <summary>
    /// Checks run in order and the first match wins, so absolute mode overrides all, and slow
    /// movement beats low polling.
    /// </summary>
    public MotionPattern Pattern
    {
        get
        {
            // Absolute-mode reports dominate: the relative mouse logic does not apply.
            if (AbsoluteReports >= MinReportsForVerdict && AbsoluteReports > MotionReports)
                return MotionPattern.Absolute;
            // Under 200 relative reports there are too few for a verdict.
            if (MotionReports < MinReportsForVerdict)
                return MotionPattern.Unknown;
            // Slow movement needs both a low mean (at most 1.5) and a majority of single-count
            // reports; a low mean alone falls through.
            if (MeanCountsPerReport <= MaxMeanSlowMovement && OneCountFraction >= MinOneCountFraction)
                return MotionPattern.SlowMovement;
            // Means between 1.5 and 3.0 reach neither verdict and end as Ambiguous.
            if (MeanCountsPerReport >= MinMeanLowPolling)
                return MotionPattern.LowPollingRate;
            return MotionPattern.Ambiguous;
        }
    }

    public const long MinReportsForVerdict = 200;
    public const double MaxMeanSlowMovement = 1.5;
    public const double MinOneCountFraction = 0.7; // >=70% of reports carry exactly 1 count
    public const double MinMeanLowPolling = 3.0;

    /// Convert a counts/s figure into cm/s at the given DPI. 0.0 when DPI is unknown.
    public static double CountsToCmPerSecond(double countsPerSecond, double dpi) =>
        dpi > 0 ? countsPerSecond / dpi * 2.54 : 0.0;

    /// <summary>
    /// Shared instance with zero reports, so HasData is false and Pattern is Unknown.
    /// </summary>
    public static MotionCountsInfo Empty { get; } = new();
}
