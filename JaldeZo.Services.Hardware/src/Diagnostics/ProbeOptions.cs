namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Options of a diagnostic-probe run: measurement duration, whether the per-second diagnostic block is emitted,
/// the optional CSV path, an optional expected polling rate, whether help was requested, the optional mouse DPI,
/// whether only the device list is wanted and the optional Raw Input host.
/// </summary>
public sealed record ProbeOptions(int Seconds, bool Diag, string? CsvPath, double? ExpectHz, bool ShowHelp = false, double? Dpi = null, bool ListDevices = false, ProbeHost? Host = null)
{
    /// <summary>The host the run will actually use: the explicit one, or both receivers with <c>--diag</c> and the message-only one without it.</summary>
    public ProbeHost EffectiveHost => Host ?? (Diag ? ProbeHost.Both : ProbeHost.Message);
}
