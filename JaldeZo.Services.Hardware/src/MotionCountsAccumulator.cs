using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Acumula las cuentas de desplazamiento de un ratón: total, informes, histograma de cuentas por
/// informe (1 / 2 / 3-4 / 5-8 / 9-16 / >16), cuentas por segundo (último segundo completo y
/// pico) e informes en modo absoluto. Puro y sin bloqueo: el agregador lo protege.
/// </summary>
public sealed class MotionCountsAccumulator
{
    // The value that stands for each histogram bucket when the median is estimated.
    private static readonly double[] BucketValue = [1, 2, 3.5, 6.5, 12.5, 17];

    private readonly long _ticksPerSecond;
    private readonly long[] _histogram = new long[MotionCountsInfo.BucketLabels.Count];
    private long _total, _reports, _absolute;
    private long _secondId = -1, _secondCounts, _lastCounts, _peakCounts;

    public MotionCountsAccumulator(long ticksPerSecond)
    {
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    /// <summary>Un informe en coordenadas absolutas: no son cuentas y sólo se cuenta.</summary>
    public void AddAbsolute() => _absolute++;

    /// <summary>Un informe relativo con <paramref name="counts"/> cuentas (|dx| + |dy|).</summary>
    public void AddRelative(long tick, long counts)
    {
        if (counts <= 0) return;
        _total += counts;
        _reports++;
        _histogram[BucketOf(counts)]++;

        var id = tick / _ticksPerSecond;
        if (id > _secondId)
        {
            // The finished second is "last" only when the new one directly follows it.
            _lastCounts = id == _secondId + 1 ? _secondCounts : 0;
            _secondId = id;
            _secondCounts = 0;
        }
        _secondCounts += counts;
        _peakCounts = Math.Max(_peakCounts, _secondCounts);
    }

    public MotionCountsInfo Snapshot(long now)
    {
        var nowId = now / _ticksPerSecond;
        var last = nowId == _secondId + 1 ? _secondCounts : nowId == _secondId ? _lastCounts : 0;
        return new MotionCountsInfo
        {
            MotionCountsTotal = _total,
            MotionReports = _reports,
            MeanCountsPerReport = _reports > 0 ? (double)_total / _reports : 0,
            MedianCountsPerReport = Median(),
            CountsPerSecondLast = last,
            CountsPerSecondPeak = _peakCounts,
            Histogram = (long[])_histogram.Clone(),
            AbsoluteReports = _absolute,
        };
    }

    private static int BucketOf(long counts) => counts switch
    {
        <= 1 => 0,
        <= 2 => 1,
        <= 4 => 2,
        <= 8 => 3,
        <= 16 => 4,
        _ => 5,
    };

    // The bucket holding the middle report gives the estimate, e.g. most reports of 3-4 counts
    // give 3.5.
    private double Median()
    {
        long seen = 0;
        for (var i = 0; i < _histogram.Length; i++)
        {
            seen += _histogram[i];
            if (seen * 2 >= _reports && _reports > 0) return BucketValue[i];
        }
        return 0;
    }
}
