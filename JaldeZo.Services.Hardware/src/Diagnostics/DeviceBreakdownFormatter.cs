using System.Globalization;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Formats the per-device breakdown: one row per device with its own rate,
/// sustained peak and motion consumption. Ordered by report count so the dominant
/// device reads first; the two summary lines name the mouse with the most reports
/// and the one with the most motion counts.
/// </summary>
public static class DeviceBreakdownFormatter
{
    /// <summary>
    /// Win32 namespace prefix, stripped before splitting so it does not end up in the first
    /// segment.
    /// </summary>
    private const string NamespacePrefix = @"\\?\";
    // Width (incl. trailing space) of the abbreviated-path column.
    private const int PathWidth = 40;
    // Width (incl. trailing space) of the interface column.
    private const int InterfaceWidth = 13;
    /// <summary>
    /// Invariant culture fixes separators in N0 and F-formatted numbers independently of the
    /// console locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The devices ordered by report count, dominant device first.</summary>
    public static IReadOnlyList<DevicePollingInfo> OrderByReports(
        IEnumerable<DevicePollingInfo> devices) =>
        [.. devices.OrderByDescending(d => d.TotalReports)];

    /// <summary>
    /// A device's short name with its interface group appended, when known; a lone
    /// (ungrouped) device simply carries none.
    /// </summary>
    public static string Label(DevicePollingInfo d) =>
        d.Interface is string group ? $"{d.ShortName} [{group}]" : d.ShortName;

    /// <summary>
    /// The device path without the namespace prefix, keeping only its first two
    /// '#'-separated segments joined by a backslash:
    /// "\\?\HID#VID_v1&amp;PID_p1#instance#{guid}" → "HID\VID_v1&amp;PID_p1".
    /// Paths with fewer than two segments are returned without the prefix only.
    /// </summary>
    public static string AbbreviatePath(string path)
    {
        var body = path.StartsWith(NamespacePrefix, StringComparison.Ordinal)
            ? path[NamespacePrefix.Length..]
            : path;
        var parts = body.Split('#');
        // Paths without any '#' are returned whole, minus the prefix.
        return parts.Length >= 2 ? parts[0] + "\\" + parts[1] : body;
    }

    /// <summary>
    /// The per-device table as console lines: a header, one row per device ordered by
    /// report count, then the two summary lines (most reports · most motion counts)
    /// when any mouse reported.
    /// </summary>
    public static IReadOnlyList<string> SummaryTable(
        IReadOnlyList<DevicePollingInfo> devices)
    {
        var ordered = OrderByReports(devices);
        var lines = new List<string>
        {
            "  " + Pad("ruta", PathWidth) + Pad("interfaz", InterfaceWidth)
              + PadLeft("informes", 11) + PadLeft("informes/s", 12)
              + PadLeft("pico 1 s", 10) + PadLeft("cuentas/informe", 17),
        };
        // Every device gets a row, including non-mice and devices with zero reports.
        lines.AddRange(ordered.Select(Row));

        // Only mice that reported take part in the summary lines.
        var movers = ordered
            .Where(d => d.Kind == PollingDeviceKind.Mouse && d.TotalReports > 0)
            .ToList();
        // With no reporting mouse the table ends after the rows, without summary lines.
        if (movers.Count == 0) return lines;

        // The ordering by report count carries over into the filtered list, so its first entry has
        // the most reports among the mice.
        var byReports = movers[0]; // OrderByReports puts the dominant device first
        // On equal motion totals, MaxBy keeps the first one, that is the mouse with more reports;
        // the list is non-empty here, so the result is never null.
        var byMotion = movers.MaxBy(d => d.Motion.MotionCountsTotal)!;
        lines.Add(string.Create(Inv,
            $"  Dispositivo con más informes: {Label(byReports)} ({byReports.TotalReports:N0} informes)"));
        lines.Add(string.Create(Inv,
            $"  Dispositivo con más cuentas de movimiento: {Label(byMotion)} ({byMotion.Motion.MotionCountsTotal:N0} cuentas)"));
        return lines;
    }

    private static string Row(DevicePollingInfo d)
    {
        // Counts per report only make sense for mice with motion data; every other row shows a
        // dash.
        var cpr = d.Kind == PollingDeviceKind.Mouse && d.Motion.HasData
            ? d.Motion.MeanCountsPerReport.ToString("F2", Inv)
            : "-";
        return "  "
            + Pad(AbbreviatePath(d.DevicePath), PathWidth)
            + Pad(d.Identity.InterfaceText, InterfaceWidth)
            + PadLeft(d.TotalReports.ToString("N0", Inv), 11)
            + PadLeft(d.AverageHz.ToString("F0", Inv), 12)
            + PadLeft(d.Sustained1sHz.ToString("F0", Inv), 10)
            + PadLeft(cpr, 17);
    }

    // Text columns are padded to their width when the content fits and otherwise
    // followed by a single space, so a long value widens its column.
    private static string Pad(string text, int width) =>
        text.Length < width ? text.PadRight(width) : text + ' ';

    private static string PadLeft(string text, int width) => text.PadLeft(width);
}
