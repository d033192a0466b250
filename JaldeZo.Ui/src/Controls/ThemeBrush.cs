using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace JaldeZo.Ui.Controls;

/// <summary>
/// Resuelve el cepillo de un recurso de <i>color</i> del diccionario de la aplicación para usarlo
/// desde <i>code-behind</i> WPF (un elemento pintado en <c>OnRender</c> y que por tanto no puede
/// enlazar un <c>Brush</c>).
///
/// <para>
/// Los cepillos resueltos que ya están congelados se cachean; si la clave no resuelve se devuelve
/// el cepillo de reserva indicado o, en su defecto, un gris de texto inactivo congelado.
/// </para>
/// </summary>
public static class ThemeBrush
{
    private static readonly ConcurrentDictionary<string, Brush> Cache = new();

    /// <summary>
    /// Cepillo de reserva cuando la clave no resuelve: <c>SystemColors.GrayTextColor</c> congelado.
    /// </summary>
    private static Brush Neutral { get; } = Freeze(new SolidColorBrush(SystemColors.GrayTextColor));

    /// <summary>
    /// <paramref name="fallback"/> permite que cada control conserve su cepillo de sistema
    /// concreto cuando la clave falta; si se omite, gris de texto inactivo.
    /// </summary>
    public static Brush Get(string key, Brush? fallback = null)
    {
        // A hit returns the same frozen instance to every caller, which can be shared across
        // threads because only frozen brushes are ever stored.
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        if (TryResolve(key) is { } brush)
        {
            // A mutable brush is returned uncached, so a later theme change that replaces the
            // resource is still picked up on the next call.
            if (brush.IsFrozen)
            {
                // Sólo se cachea lo inmutable: un SolidColorBrush mutable resuelto del
                // diccionario estático de la app no cumple esa condición.
                Cache[key] = brush;
            }

            return brush;
        }

        // The caller's fallback wins over the gray; a missing key is never cached, so it is looked
        // up again on every call.
        return fallback ?? Neutral;
    }

    private static Brush? TryResolve(string key)
    {
        var application = Application.Current;
        // With no running Application, for example in a test host, there is no dictionary to
        // search, so the fallback is used.
        if (application is null)
        {
            return null;
        }

        try
        {
            // A resource under this key that is not a Brush (a Color, for instance) becomes null
            // and also falls back.
            return application.TryFindResource(key) as Brush;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
