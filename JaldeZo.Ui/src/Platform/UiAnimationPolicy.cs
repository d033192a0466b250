using System.Windows;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// Aplica la opción de Windows "Mostrar animaciones dentro de ventanas" a las
/// transiciones propias de la interfaz. <see cref="SystemParameters.ClientAreaAnimation"/>
/// se consulta en cada uso —el usuario puede cambiarla en vivo— y la no-animada se
/// representa con una duración cero.
/// </summary>
public static class UiAnimationPolicy
{
    /// <summary>
    /// Read on every access, never cached, so a change made live in Windows takes effect on the
    /// next animation.
    /// </summary>
    public static bool AreAnimationsEnabled => SystemParameters.ClientAreaAnimation;

    /// <summary>Duración de la animación, o duración cero si están desactivadas.</summary>
    public static Duration GetDuration(double normalMs) =>
        AreAnimationsEnabled
            ? new Duration(TimeSpan.FromMilliseconds(normalMs))
            : new Duration(TimeSpan.Zero);
}
