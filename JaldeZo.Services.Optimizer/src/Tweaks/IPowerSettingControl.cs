namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Lectura y escritura de índices de un ajuste de energía.</summary>
public interface IPowerSettingControl
{
    /// <summary>GUID del plan activo, o null si no se pudo leer.</summary>
    Task<string?> GetActiveSchemeAsync(CancellationToken cancellationToken);

    /// <summary>Índices AC/DC actuales, o null si no se pudieron leer.</summary>
    Task<PowerIndexes?> ReadAsync(string scheme, string subgroup, string setting, CancellationToken cancellationToken);

    /// <summary>Escribe el índice de una fuente de energía; lanza si falla.</summary>
    Task WriteAsync(string scheme, string subgroup, string setting, PowerSource source, uint value, CancellationToken cancellationToken);

    /// <summary>Reaplica el plan para que los índices escritos surtan efecto.</summary>
    Task RefreshAsync(string scheme, CancellationToken cancellationToken);
}
