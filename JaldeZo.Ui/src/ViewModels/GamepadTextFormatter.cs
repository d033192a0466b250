using System.Globalization;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.Peripherals;

/// <summary>Texto de detalle de un mando para la tarjeta de periféricos.</summary>
public static class GamepadTextFormatter
{
    /// <summary>Tipo, ranura, frecuencia, jitter y latencia; "sin datos" mientras no hay lecturas.</summary>
    public static string FormatDetails(GamepadTelemetryInfo gamepad)
    {
        ArgumentNullException.ThrowIfNull(gamepad);
        string header = string.Format(CultureInfo.InvariantCulture, "{0} (ranura {1})", gamepad.ControllerType, gamepad.DeviceIndex + 1);
        if (!gamepad.HasData)
            return header + "\nFrecuencia: " + ViewModels.MouseBenchView.NoData;

        return header + string.Format(CultureInfo.InvariantCulture,
            "\nFrecuencia: {0:F0} Hz · Jitter: {1:F2} ms · Latencia: {2:F2} ms",
            gamepad.PollingRateHz, gamepad.JitterMs, gamepad.InputLatencyMs);
    }
}
