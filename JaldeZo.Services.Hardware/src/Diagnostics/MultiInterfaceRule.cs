using System.Globalization;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Warns that motion arrives through more than one HID interface of the same physical
/// mouse: a gaming mouse with two interfaces may split the reports between them.
/// </summary>
public static class MultiInterfaceRule
{
    /// <summary>
    /// A second active interface is only cause for warning when its rate is appreciably
    /// lower than the fastest one's (10 % relative difference), so identical twins and
    /// noise do not trigger it.
    /// </summary>
    public const double MinRelativeDifference = 0.1;

    /// <summary>
    /// Returns null unless two or more relative mice have reports and the slowest is more than 10 %
    /// below the fastest, e.g. 1000 vs 950 Hz stays silent while 1000 vs 880 warns.
    /// </summary>
    public static DiagnosisFinding? Evaluate(IReadOnlyList<DevicePollingInfo> devices)
    {
        var active = devices
            .Where(d => d.Kind == PollingDeviceKind.Mouse && d.TotalReports > 0)
            .OrderByDescending(Rate)
            .ToList();
        if (active.Count < 2)
        {
            return null;
        }

        var (fastest, slowest) = (Rate(active[0]), Rate(active[^1]));
        // A zero top rate means no measured rate, so no ratio is meaningful and nothing is
        // reported.
        if (fastest <= 0 || fastest - slowest <= MinRelativeDifference * fastest)
        {
            return null;
        }

        // Lists every interface after the fastest in descending rate order.
        var others = string.Join("; ", active.Skip(1).Select(d => string.Create(
            CultureInfo.InvariantCulture,
            $"{DeviceBreakdownFormatter.Label(d)} a {Rate(d):F0} informes/s")));
        var message = string.Create(
            CultureInfo.InvariantCulture,
            $"Aviso: el movimiento llega por varias interfaces ({active.Count} con informes); la más rápida es {DeviceBreakdownFormatter.Label(active[0])} con {fastest:F0} informes/s") +
            $" (resto: {others}). Compara las tasas por interfaz: un ratón con más de una interfaz HID puede repartir el movimiento entre ellas.";

        return new DiagnosisFinding(DiagnosisCode.MultipleInterfaces, message);
    }

    /// <summary>
    /// Prefers the sustained 1 s rate and falls back to the peak when no sustained rate exists.
    /// </summary>
    private static double Rate(DevicePollingInfo d) => d.Sustained1sHz > 0 ? d.Sustained1sHz : d.PeakHz;
}
