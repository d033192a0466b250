using System.Globalization;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Streams only lines coming from the tail of a large CBS log that are on
/// or after a given boundary, so the bounded read and the per-line CBS
/// timestamp parsing live in one place.
/// </summary>
/// <remarks>CBS writes timestamps as a fixed-width prefix
/// (<c>yyyy-MM-dd HH:mm:ss</c>), e.g. <c>2004-07-03 18:54:47</c>, so the prefix
/// is parsed by span (no regex, no per-line string allocation).</remarks>
internal static class CbsLogWindowReader
{
    /// <summary>Tail budget for the CBS log scan, in kilobytes.</summary>
    /// <remarks>Bounds the worst case at 20 MB instead of a full
    /// <c>ReadAllLines</c>. The <c>since</c> boundary filter still discards
    /// anything older.</remarks>
    private const int MaxTailKilobytes = 20 * 1024;

    /// <summary>
    /// The format length doubles as the minimum line length and the slice width, so the format
    /// string and the parsed prefix must stay the same width.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Streams the lines of <paramref name="path"/> with a timestamp on or
    /// after <paramref name="since"/>, reading only the file tail. Lines
    /// without a parseable timestamp follow the inclusion of the last
    /// stamped line before them.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadSinceAsync(
        string path,
        DateTime since,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Starts false so untimestamped lines at the head of the tail window are dropped until the
        // first stamped line decides inclusion.
        var include = false;

        // Only the file tail is read: when the cap is hit the head of the log
        // is dropped (its most recent entries are what this window needs).
        await foreach (var line in SafeStreamReaderHelper.ReadLastLinesAsync(path, MaxTailKilobytes, cancellationToken).WithCancellation(cancellationToken))
        {
            if (TryParseTimestamp(line, out var stamp))
            {
                // Re-evaluated on every stamped line, so a later older stamp switches inclusion
                // off again; the window is not assumed to be sorted.
                include = stamp >= since;
            }

            if (!include)
            {
                continue;
            }

            yield return line;
        }
    }

    /// <summary>
    /// Extracts the fixed-width timestamp prefix of a CBS line. No per-line
    /// regex: CBS lines start with the fixed-width
    /// <see cref="TimestampFormat"/> prefix (e.g. <c>2004-07-03 18:54:47</c>).
    /// </summary>
    internal static bool TryParseTimestamp(string line, out DateTime stamp)
    {
        stamp = default;
        // Shorter lines cannot hold the prefix; they inherit the previous inclusion decision
        // rather than failing the parse.
        if (line.Length < TimestampFormat.Length)
        {
            return false;
        }

        // InvariantCulture keeps the digits and separators fixed regardless of the machine locale;
        // the parsed value has Unspecified kind, so the since boundary must be in the same local
        // clock.
        return DateTime.TryParseExact(
            line.AsSpan(0, TimestampFormat.Length),
            TimestampFormat.AsSpan(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out stamp);
    }
}
