using System.Diagnostics;

namespace JaldeZo.Ui.Lifecycle;

/// <summary>
/// Limita la frecuencia de las actualizaciones de estado en vivo a como mucho una
/// cada <c>intervalo</c>: la primera llamada es el trabajo pesado y las siguientes
/// dentro del intervalo se omiten. Así no se dispara un refresco (varias consultas)
/// en cada segundo de la shell mientras una acción larga tarda.
/// </summary>
public sealed class UpdateThrottle
{
    private readonly long _intervalTicks;
    private readonly Func<long> _clock;
    private long _lastTicks;
    private bool _hasRun;

    /// <summary>
    /// Crea el control. El <paramref name="clock"/> devuelve ticks monótonos crecientes
    /// (por defecto, el tiempo transcurrido); la unidad ya va dentro del intervalo.
    /// </summary>
    public UpdateThrottle(TimeSpan interval, Func<long>? clock = null)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }

        if (clock is null)
        {
            _clock = Stopwatch.GetTimestamp;
            // Stopwatch ticks differ from TimeSpan ticks; e.g. 2 s at a frequency of 10,000,000
            // gives 20,000,000 timestamp units.
            _intervalTicks = (long)(interval.TotalSeconds * Stopwatch.Frequency);
        }
        else
        {
            _clock = clock;
            // A custom clock must count in TimeSpan ticks (100 ns), since the interval uses
            // interval.Ticks.
            _intervalTicks = interval.Ticks;
        }
    }

    /// <summary>
    /// Devuelve <see langword="true"/> si hay que ejecutar ahora (ha pasado el
    /// intervalo, o es la primera vez) y <see langword="false"/> si hay que omitirlo.
    /// </summary>
    public bool TryEnter()
    {
        var now = _clock();
        // The first call always passes; after that, calls pass only once the full interval has
        // elapsed since the last accepted call, not since the last attempt.
        if (_hasRun && now - _lastTicks < _intervalTicks)
        {
            return false;
        }

        _hasRun = true;
        _lastTicks = now;
        return true;
    }

    /// <summary>Olvida el último paso para que el siguiente se ejecute de inmediato.</summary>
    public void Reset()
    {
        // Only the flag is cleared; _lastTicks is overwritten on the next accepted call.
        _hasRun = false;
    }
}
