using System.Globalization;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Dos ayudas puras para la tabla de Rendimiento → Periféricos:
/// <list type="bullet">
///   <item><description>Reportes-por-evento-de-movimiento (MouseMove.MeanCountsPerReport) como número.
///     La escala es del driver y no es comparable entre sistemas: no se emite ninguna conclusión.</description></item>
///   <item><description>Consejo según el patrón de muestreo del ratón y la frecuencia
///     declarada por el propio ratón (vendor-specific, misma convención que PollingHz).</description></item>
/// </list>
/// </summary>
public static class PeripheralsMotionAdvice
{
    /// <summary>
    /// Tasa por debajo de la que se considera baja cuando no hay frecuencia declarada.
    /// </summary>
    public const double UndeclaredLowRateHz = 1000.0;

    /// <summary>
    /// Shown when event-driven sampling measured below the low-rate threshold, since the mouse only
    /// reports while it moves.
    /// </summary>
    public const string SlowMovement =
        "Movimiento lento: el ratón solo envía informes cuando hay movimiento; muévelo más rápido";

    /// <summary>
    /// Absolute pointers come first in the switch, so they never get a rate verdict.
    /// </summary>
    public const string AbsolutePosition =
        "El ratón reporta posición absoluta (escritorio remoto o virtual): no se puede medir";

    /// <summary>
    /// Consejo para un dispositivo concreto; vacío si no hay nada que advertir.
    /// Solo se evalúa para ratones: los mandos devuelven vacío.
    /// </summary>
    public static string Advice(DevicePollingInfo d, double? declaredHz)
    {
        // Gamepads get no advice because only mouse motion patterns are classified here.
        if (d.Kind != PollingDeviceKind.Mouse)
            return string.Empty;
        // Any pattern without a matching arm, or any rate that is not low, yields an empty string.
        return d.Motion.Pattern switch
        {
            MotionPattern.PointerAbsolute => AbsolutePosition,
            MotionPattern.Event when RateIsLow(d, declaredHz) => SlowMovement,
            MotionPattern.Continuous when RateIsLow(d, declaredHz) =>
                $"El dispositivo parece sondear a ~{d.Sustained1sHz:F0} Hz",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Reportes-por-evento-de-movimiento leíble; vacío para mandos, guion si no aplica.
    /// Es la escala del driver y no es comparable entre sistemas: sin conclusiones asociadas.
    /// </summary>
    public static string CountsPerReport(DevicePollingInfo d)
    {
        if (d.Kind != PollingDeviceKind.Mouse)
            return string.Empty;
        // A dash separates a mouse with no motion data from a gamepad, which gets an empty cell.
        if (!d.Motion.HasData)
            return "—";
        return d.Motion.MeanCountsPerReport.ToString("F1", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Worked numbers: declared 1000 Hz makes below 900 measured low (899*10 = 8990 &lt; 9000). A
    /// null, zero or negative declared rate falls back to the fixed 1000 Hz threshold.
    /// </summary>
    private static bool RateIsLow(DevicePollingInfo d, double? declaredHz)
    {
        // Con Hz declarado: por debajo del 90 % de la misma. Sin él: menos de 1000 medido en 1 s.
        return declaredHz is > 0 ? d.Sustained1sHz * 10.0 < declaredHz.Value * 9.0
                                 : d.Sustained1sHz < UndeclaredLowRateHz;
    }
}
