namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// A comparison host's own evidence as read back from a diagnostics CSV; a CSV
/// without a host line reads back as <see cref="Legacy"/>.
/// </summary>
/// <param name="Host"><c>window</c> or <c>message</c>; <c>message</c> for files written before the host line existed.</param>
/// <param name="Foreground">Share of the run the window was foreground, 0–1; null when absent.</param>
/// <param name="Inside">Share of sampled seconds with the cursor inside the window, 0–1; null when absent.</param>
public readonly record struct HostCsvContext(string Host, double? Foreground, double? Inside)
{
    /// <summary>The context for files whose host line is absent.</summary>
    public static HostCsvContext Legacy => new("message", null, null);
}
