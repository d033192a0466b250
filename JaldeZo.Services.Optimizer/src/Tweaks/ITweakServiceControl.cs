namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Lectura y cambio del tipo de inicio de un servicio de Windows.</summary>
public interface ITweakServiceControl
{
    /// <summary>boot/system/auto/delayed-auto/demand/disabled, o null si el servicio no existe.</summary>
    string? GetStartType(string serviceName);

    /// <summary>Cambia el tipo de inicio; lanza si no se pudo.</summary>
    Task SetStartTypeAsync(string serviceName, string startType, CancellationToken cancellationToken);
}
