using JaldeZo.Core.Models;
using JaldeZo.Core.Measurements;

namespace JaldeZo.Services.Hardware;

// Builds the per-device thermal assessment table from raw readings:
// each device is assessed independently of the others.
public static class ThermalTableBuilder
{
    // Duplicate sensors can report the same temperature a fraction apart
    // (42.0 vs 42.05), so values this close count as the same reading.
    private const float DuplicateToleranceCelsius = 0.5f;

    // One ThermalAssessment per genuine reading, grouped by hardware;
    // numbered temperature parts that duplicate a drive's primary
    // temperature are dropped.
    public static IReadOnlyList<ThermalAssessment> Build(
        IEnumerable<SensorReading> readings)
    {
        ArgumentNullException.ThrowIfNull(readings);

        var entries = readings
            .Where(r => r.Type == SensorType.Temperature)
            .Select(r =>
            {
                var (hardware, part) = SensorNameClassifier.Split(
                    r.SensorName, r.HardwareComponent);
                return new Entry(r, hardware, part);
            })
            .ToList();

        // Thresholds are gathered over every entry of a device before readings are filtered, so
        // threshold parts count here even though they never become assessments.
        var thresholds = entries
            .GroupBy(e => e.Hardware)
            .ToDictionary(
                g => g.Key, // warning/critical thresholds of the device.
                g => (
                    Warning: Lowest(g, SensorNameClassifier.IsWarningThreshold),
                    Critical: Lowest(g, SensorNameClassifier.IsCriticalThreshold)));

        var assessments = new List<ThermalAssessment>();
        foreach ( var device in entries.GroupBy(e => e.Hardware) )
        {
            // Every device key comes from the same entries list, so this lookup always finds a
            // value; either threshold may still be null.
            var (warning, critical) = thresholds[device.Key];
            var real = device.Where(IsReading).ToList();
            // A device with no thresholds but a primary disk part is still assessed as having disk
            // thresholds.
            var hasDiskThresholds = warning.HasValue
                || critical.HasValue
                || real.Any(e => SensorNameClassifier.IsPrimaryDiskPart(e.Part));

            foreach ( var entry in RemoveDuplicates(real) )
            {
                assessments.Add(ThermalAssessor.Assess(
                    entry.Reading.SensorName, entry.Reading.Value,
                    warning, critical, hasDiskThresholds));
            }
        }

        return assessments;
    }

    // Genuine readings: not threshold parts, not secondary temperature
    // parts, and finite positive temperature values.
    private static bool IsReading(Entry e) =>
        !SensorNameClassifier.IsThresholdPart(e.Part)
        && !SensorNameClassifier.IsSecondaryTemperaturePart(e.Part)
        && float.IsFinite(e.Reading.Value)
        && e.Reading.Value > 0;

    // Drop numbered temperature parts that duplicate one of the drive's
    // primary temperatures.
    private static IEnumerable<Entry> RemoveDuplicates(List<Entry> real)
    {
        var primaries = real.Where(e => SensorNameClassifier.IsPrimaryDiskPart(e.Part)).ToList();
        // Without a primary disk temperature there is nothing to compare against, so every genuine
        // reading is kept.
        if ( primaries.Count == 0 ) return real;

        // A numbered part survives unless some primary lies within 0.5 degrees, e.g. 42.3 against
        // a primary of 42.0 is dropped, 42.6 is kept.
        return real.Where(e =>
            ! SensorNameClassifier.IsNumberedTemperaturePart(e.Part)
            || ! primaries.Any(p => Math.Abs(p.Reading.Value - e.Reading.Value) <= DuplicateToleranceCelsius));
    }

    // The most conservative (lowest) threshold reading defines the device.
    private static float? Lowest(
        IEnumerable<Entry> items, Func<string, bool> match)
    {
        float? best = null;
        foreach ( var e in items )
        {
            // Non-finite and non-positive threshold values are skipped, so a device with only such
            // values yields null.
            if ( ! match(e.Part) || ! float.IsFinite(e.Reading.Value) || e.Reading.Value <= 0 )
                continue;
            if ( best is null || e.Reading.Value < best.Value )
                best = e.Reading.Value;
        }
        return best;
    }

    private sealed record Entry(SensorReading Reading, string Hardware, string Part);
}
