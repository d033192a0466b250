namespace JaldeZo.Ui.ZeroMode;

/// <summary>Reloj y espera del cierre (inyectable para probar sin esperar de verdad).</summary>
public interface IZeroModeClock
{
    DateTime UtcNow { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
