namespace JaldeZo.Ui.Controls;

/// <summary>Tamaño de ventana en DIP, igual a <i>System.Windows.Size</i> sin pagar el enlace de WPF.</summary>
public readonly record struct WindowSize(double Width, double Height);

/// <summary>
/// Cálculo puro del tamaño de ventana que cabe en el área útil del monitor.
///
/// <para>
/// Existe como helper estático, sin tocar <i>SystemParameters</i> ni ninguna otra pieza de WPF,
/// para que pueda probarse de forma aislada.
/// </para>
/// </summary>
public static class WindowSizing
{
    /// <summary>
    /// Tamaño que se solicita a <i>WPF</i>: el más cercano a <paramref name="desiredWidth"/> y
    /// <paramref name="desiredHeight"/> que cabe en la fracción indicada del área útil, sin bajar
    /// del mínimo funcional. Funciona en DIP, como <i>SystemParameters.WorkArea</i>.
    /// </summary>
    public static WindowSize FitToWorkArea(
        double desiredWidth,
        double desiredHeight,
        double workAreaWidth,
        double workAreaHeight,
        double minWidth,
        double minHeight,
        double fraction = 0.95)
    {
        return new WindowSize(Fit(desiredWidth, workAreaWidth, minWidth, fraction),
            Fit(desiredHeight, workAreaHeight, minHeight, fraction));
    }

    private static double Fit(double desired, double workArea, double minimum, double fraction)
    {
        // A zero, negative, NaN or infinite work area means there is no cap, so the desired size
        // passes through unchanged.
        var ceiling = double.IsFinite(workArea) && workArea > 0
            ? workArea * fraction
            : double.PositiveInfinity;

        // The minimum wins over the ceiling: desired 1600, work area 1280, fraction 0.95 and
        // minimum 1300 gives max(1300, min(1600, 1216)) = 1300, larger than the screen.
        return Math.Max(minimum, Math.Min(desired, ceiling));
    }
}
