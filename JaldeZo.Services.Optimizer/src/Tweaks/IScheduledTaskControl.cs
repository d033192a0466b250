namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Lectura y cambio del estado de una tarea programada.</summary>
public interface IScheduledTaskControl
{
    /// <summary>True/false según la tarea esté habilitada, o null si no existe o no se pudo leer.</summary>
    Task<bool?> GetEnabledAsync(string taskPath, CancellationToken cancellationToken);

    /// <summary>Habilita o deshabilita la tarea; lanza si falla.</summary>
    Task SetEnabledAsync(string taskPath, bool enabled, CancellationToken cancellationToken);
}
