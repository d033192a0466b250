using System.Globalization;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Re-instantiates a parent probe's arguments for the child measurement process
/// (<c>--host message --diag</c>): the same seconds, expected rate, and DPI
/// calibration, so the receiver host measures the same run.
/// </summary>
public static class ChildProbeArguments
{
    /// <summary>
    /// The child's argument vector. <paramref name="csvPath"/> points at the
    /// receiver's own diagnostics CSV and is required.
    /// </summary>
    public static IReadOnlyList<string> Build(ProbeOptions parent, string csvPath)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // The child must write its own CSV; an empty path would leave its measurement unreadable
        // by the parent.
        ArgumentException.ThrowIfNullOrWhiteSpace(csvPath);

        var arguments = new List<string>
        {
            "--host", "message", "--diag",
            "--seconds", parent.Seconds.ToString(CultureInfo.InvariantCulture),
            "--csv", csvPath,
        };
        // Optional settings are only passed when the parent has them, so the child falls back to
        // its own defaults otherwise.
        if (parent.ExpectHz is { } expect)
            arguments.AddRange(["--expect", expect.ToString("R", CultureInfo.InvariantCulture)]);
        if (parent.Dpi is { } dpi)
            arguments.AddRange(["--dpi", dpi.ToString("R", CultureInfo.InvariantCulture)]);
        return arguments;
    }
}
