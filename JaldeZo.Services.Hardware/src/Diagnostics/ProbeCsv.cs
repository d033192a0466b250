/*
 * Reads and rewrites the per-second CSV rows of a probe run. SplitLine parses a line into fields
 * and Quote is its inverse on output, so Relabel can split each row, overwrite the host and the
 * two window-context columns, and join it back. ReadHostRun goes the other way: it summarizes the
 * largest mouse of the last logged second and turns cumulative mouse report counts into per-second
 * deltas. Both find columns by header name and pass over rows whose field count differs from the
 * header.
 */
using System.Globalization;
using System.Text;

namespace JaldeZo.Services.Hardware.Diagnostics;

public sealed record HostRunData(HostRunSummary? Summary, IReadOnlyDictionary<int, long> MouseReportsBySecond);

public static class ProbeCsv
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static IReadOnlyList<string> SplitLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            // A doubled quote inside a quoted field is one literal quote, so "a""b" reads as a"b;
            // any other quote only toggles quoting.
            var c = line[i];
            if (inQuotes && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
            else if (c == '"') inQuotes = !inQuotes;
            else if (c == ',' && !inQuotes) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field, not zero.
        fields.Add(current.ToString());
        return fields;
    }

    public static IReadOnlyList<string> Relabel(IReadOnlyList<string> lines, string host, Func<int, (double? ForegroundFraction, double? CursorFraction)> contextBySecond)
    {
        if (lines.Count == 0)
        {
            return lines;
        }

        var header = SplitLine(lines[0]).ToList();
        var iSecond = header.IndexOf("second");
        var iHost = header.IndexOf("host");
        var iForeground = header.IndexOf("window_is_foreground");
        var iCursor = header.IndexOf("cursor_inside_window");
        // If any of the four columns is missing, the input is returned unchanged.
        if (iSecond < 0 || iHost < 0 || iForeground < 0 || iCursor < 0)
        {
            return lines;
        }

        var output = new List<string> { lines[0] };
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
        {
            var fields = SplitLine(line).ToList();
            // Rows that cannot be matched to a second are kept verbatim. NumberStyles.None rejects
            // signs and spaces, so "-1" or " 3" fall here.
            if (fields.Count != header.Count || !int.TryParse(fields[iSecond], NumberStyles.None, Inv, out var second))
            {
                output.Add(line);
                continue;
            }

            var (foreground, cursor) = contextBySecond(second);
            fields[iHost] = host;
            fields[iForeground] = Fraction(foreground);
            fields[iCursor] = Fraction(cursor);
            output.Add(string.Join(',', fields.Select(Quote)));
        }

        return output;
    }

    /// <summary>
    /// Null becomes an empty cell; 0.5 is written as "0.50".
    /// </summary>
    private static string Fraction(double? value) => value is null ? string.Empty : value.Value.ToString("F2", Inv);

    public static HostRunData ReadHostRun(IReadOnlyList<string> lines)
    {
        var mouseBySecond = new Dictionary<int, long>();
        if (lines.Count < 2)
            return new HostRunData(null, mouseBySecond);
        var header = SplitLine(lines[0]).ToList();
        var rows = lines.Skip(1).Where(l => l.Length > 0).Select(SplitLine).Where(f => f.Count == header.Count).ToList();
        int Col(string name) => header.IndexOf(name);
        // Without all five columns there is nothing to summarize, so the result matches the
        // fewer-than-two-lines case.
        if (new[] { "second", "kind", "device_reports", "sustained_1s_hz", "peak_hz" }.Any(n => Col(n) < 0))
            return new HostRunData(null, mouseBySecond);

        var summary = TopMouseOfLastSecond(rows, Col);
        return new HostRunData(summary, MouseDeltas(rows, Col("second"), Col("kind"), Col("device_reports")));
    }

    private static HostRunSummary? TopMouseOfLastSecond(List<IReadOnlyList<string>> rows, Func<string, int> col)
    {
        var iSecond = col("second"); var iKind = col("kind"); var iReports = col("device_reports");
        var mouseRows = rows.Where(f => f[iKind] == "Mouse" && int.TryParse(f[iSecond], NumberStyles.None, Inv, out _)).ToList();
        if (mouseRows.Count == 0) return null;
        // Only the latest second counts, and within it the mouse row with the most reports;
        // non-numeric cells parse as 0.
        var lastSecond = mouseRows.Max(f => int.Parse(f[iSecond], Inv));
        var top = mouseRows.Where(f => int.Parse(f[iSecond], Inv) == lastSecond).OrderByDescending(f => ParseLong(f[iReports])).First();
        return new HostRunSummary(ParseDouble(top[col("sustained_1s_hz")]), ParseDouble(top[col("peak_hz")]), ParseLong(top[iReports]));
    }

    private static Dictionary<int, long> MouseDeltas(List<IReadOnlyList<string>> rows, int iSecond, int iKind, int iReports)
    {
        var cumulative = new SortedDictionary<int, long>();
        foreach (var row in rows)
        {
            if (row[iKind] == "Mouse" && int.TryParse(row[iSecond], NumberStyles.None, Inv, out var second))
            {
                // Mouse rows of the same second are summed, so several mouse interfaces add up to
                // one total.
                cumulative[second] = cumulative.GetValueOrDefault(second) + ParseLong(row[iReports]);
            }
        }

        var deltas = new Dictionary<int, long>();
        long previous = 0;
        foreach (var (second, total) in cumulative)
        {
            // The counts are cumulative, so each second's share is its total minus the previous
            // second's: 100 then 250 gives 100 and 150. The first second keeps its whole total,
            // and a drop is clamped to 0.
            deltas[second] = Math.Max(0, total - previous);
            previous = total;
        }

        return deltas;
    }

    private static double ParseDouble(string text) => double.TryParse(text, NumberStyles.Float, Inv, out var value) ? value : 0.0;
    private static long ParseLong(string text) => long.TryParse(text, NumberStyles.Integer, Inv, out var value) ? value : 0L;

    private static string Quote(string text)
    {
        // A cell holding a comma, a quote or a line break is wrapped in quotes with its quotes
        // doubled, so a"b is written as "a""b".
        return text.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : text;
    }
}
