namespace JaldeZo.Ui.ZeroMode;

/// <summary>Foto de los procesos en ejecución de la sesión.</summary>
public interface IProcessSnapshotSource
{
    Task<IReadOnlyList<ProcessSnapshot>> CaptureAsync(CancellationToken cancellationToken);
}
