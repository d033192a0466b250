namespace JaldeZo.Services.Hardware;

/// <summary>
/// Immutable verdict the accumulator hands the snapshot: fractions of the 125 Hz
/// samples in which the target owned the foreground / had the cursor inside its
/// client rectangle.
/// </summary>
public readonly record struct HostContextSample(
    double ForegroundFraction,
    double CursorInsideFraction,
    int Samples);

/// <summary>
/// Drains the tally the 125 Hz capture thread keeps of foreground and cursor
/// containment, so the published HOST ratios come from runtime truth instead of
/// the user's declaration. Pure: one tally store, one read at session end, no
/// machinery started.
/// </summary>
public sealed class HostContextAccumulator
{
    private readonly object _gate = new();
    private int _samples;
    private int _foreground;
    private int _inside;

    /// <summary>
    /// The lock keeps the three counters in step with a concurrent Drain, so neither fraction can
    /// exceed 1.
    /// </summary>
    public void Add(bool foreground, bool cursorInside)
    {
        lock (_gate)
        {
            _samples++;
            if (foreground)
            {
                _foreground++;
            }

            if (cursorInside)
            {
                _inside++;
            }
        }
    }

    /// <summary>
    /// Returns the tally and clears it, so the next session starts from zero. A
    /// session with no samples drains to a zero-sample, zero-ratio value.
    /// </summary>
    public HostContextSample Drain()
    {
        lock (_gate)
        {
            // For example, 1000 samples with 250 in the foreground give 0.25.
            var sample = _samples == 0
                ? default
                : new HostContextSample(
                    (double)_foreground / _samples,
                    (double)_inside / _samples,
                    _samples);

            // Clearing happens inside the same lock, so no Add can land between the read and the
            // reset and be lost.
            _samples = 0;
            _foreground = 0;
            _inside = 0;
            return sample;
        }
    }

    /// <summary>
    /// Whether a screen point lies inside a window rectangle. Total: any value
    /// stays false, never throws.
    /// </summary>
    public static bool IsInside(int x, int y, int left, int top, int right, int bottom)
    {
        // Right and bottom are exclusive. For example, with left 0 and right 1920, x = 1920 is
        // outside. An empty or inverted rectangle contains no point.
        return x >= left && x < right && y >= top && y < bottom;
    }
}
