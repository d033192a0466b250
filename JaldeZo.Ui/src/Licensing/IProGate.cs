namespace JaldeZo.Ui.Licensing;

/// <summary>Puerta de las funciones PRO que consultan la shell y las pestañas.</summary>
public interface IProGate
{
    /// <summary>Estado PRO efectivo.</summary>
    bool IsPro { get; }

    /// <summary>Algún interruptor de pruebas simula el plan gratis.</summary>
    bool SimulatedFree { get; }

    /// <summary>Se dispara cuando <see cref="IsPro"/> cambia.</summary>
    event EventHandler? Changed;

    /// <summary>Deja pasar si está desbloqueada; si no, ofrece activar.</summary>
    Task<bool> EnsureProUnlockedAsync(string featureName, CancellationToken cancellationToken = default);

    /// <summary>Abre la activación y devuelve si la app quedó desbloqueada.</summary>
    Task<bool> RequestActivationAsync(CancellationToken cancellationToken = default);
}
