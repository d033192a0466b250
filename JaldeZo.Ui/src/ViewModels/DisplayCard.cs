/*
 * Immutable set of preformatted strings for one monitor card, plus its primary flag. Empty holds
 * placeholder dashes shown as a primary monitor, and From fills every field from one
 * DisplayTelemetryInfo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

public sealed record DisplayCard(
    string Resolution,
    string RefreshRate,
    string Vrr,
    string Hdr,
    string FrameTime,
    string FrameFormula,
    string PrimaryBadge,
    bool IsPrimary)
{
    public static DisplayCard Empty { get; } = new(
        "-- x --",
        "-- Hz",
        "--",
        "--",
        "-- ms",
        "1000ms / Hz",
        "Monitor Principal",
        true);

    /// <summary>
    /// F0 rounds the refresh rate, so 143.9 Hz shows as "144 Hz". Frame time keeps two decimals,
    /// and a null or empty VRR name becomes the off label.
    /// </summary>
    public static DisplayCard From(DisplayTelemetryInfo d) => new(
        $"{d.Width} x {d.Height}",
        $"{d.RefreshRateHz:F0} Hz",
        string.IsNullOrEmpty(d.VrrTechnology) ? "Off / Sin VRR" : d.VrrTechnology,
        d.IsHdrEnabled ? "HDR10 Activo" : "SDR",
        $"{d.FrameTimeMs:F2} ms",
        $"1000ms / {d.RefreshRateHz:F0}Hz",
        d.IsPrimary ? "Monitor Principal" : "Monitor Secundario",
        d.IsPrimary);
}
