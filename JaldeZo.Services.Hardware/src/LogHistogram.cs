using System.Numerics;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Fixed-memory log-bucketed integer histogram: four sub-buckets per octave, so high percentiles can be read
/// from a session of any length in constant memory — the replacement for the
/// bounded 8192-sample trace window. One instance per session, drained and
/// reset by the analysis lane at session end; it belongs to the provider's
/// single background polling thread, so no locking. Percentile results report
/// the bucket's upper bound, capped at <see cref="Max"/>.
/// </summary>
public sealed class LogHistogram
{
    private const int SubBits = 2;
    private const int SubCount = 1 << SubBits;
    private const int BucketCount = 128;

    private readonly long[] _buckets = new long[BucketCount];
    private long _count;
    private long _max;
    private double _sum;

    public long Count => _count;

    public long Max => _max;

    public double Mean => _count > 0 ? _sum / _count : 0;

    public void Add(long value)
    {
        if (value < 0)
        {
            value = 0;
        }

        // Negative values are clamped to 0 first. Cast to ulong, a negative value would put its
        // top bit at 63 and fall into the top bucket.
        _buckets[BucketOf(value)]++;
        _count++;
        _sum += value;
        if (value > _max)
        {
            _max = value;
        }
    }

    /// <summary>
    /// The value at the given fraction (0..1), as the upper bound of the bucket
    /// the sample falls in, capped at the largest recorded value.
    /// </summary>
    public double Percentile(double fraction)
    {
        if (_count == 0)
        {
            return 0;
        }

        // Fractions of 1 or more return the exact maximum instead of a bucket bound.
        if (fraction >= 1)
        {
            return _max;
        }

        // Nearest rank: 0.99 of 1000 samples targets the 990th smallest. A fraction of 0 still
        // targets the first sample.
        var target = Math.Max(1L, (long)Math.Ceiling(Math.Clamp(fraction, 0.0, 1.0) * _count));
        var seen = 0L;
        for (var bucket = 0; bucket < BucketCount; bucket++)
        {
            seen += _buckets[bucket];
            if (seen >= target)
            {
                // Capping at Max keeps the result from exceeding any recorded value, including for
                // the catch-all top bucket.
                return Math.Min(UpperBound(bucket), _max);
            }
        }

        return _max;
    }

    public void Reset()
    {
        Array.Clear(_buckets);
        _count = 0;
        _max = 0;
        _sum = 0;
    }

    private static int BucketOf(long value)
    {
        // Values 0 to 3 each get their own exact bucket.
        if (value < SubCount)
        {
            return (int)value;
        }

        // The exponent is the index of the highest set bit, and the next two bits choose the
        // sub-bucket. For example, 10 (1010b) has exponent 3 and sub 1, so it lands in bucket 4 +
        // 4 + 1 = 9, which UpperBound gives as covering 10 to 11.
        var exponent = 63 - BitOperations.LeadingZeroCount((ulong)value);
        var sub = (int)((value >> (exponent - SubBits)) & (SubCount - 1));
        // Values from 7·2^30 upward all clamp into bucket 127.
        return Math.Min(SubCount + ((exponent - SubBits) * SubCount) + sub, BucketCount - 1);
    }

    private static double UpperBound(int bucket)
    {
        if (bucket < SubCount)
        {
            return bucket;
        }

        var i = bucket - SubCount;
        var exponent = (i / SubCount) + SubBits;
        var sub = i % SubCount;
        // The top bucket also collects every larger value; Percentile caps the
        // result at Max.
        return (((long)SubCount + sub + 1) << (exponent - SubBits)) - 1.0;
    }
}
