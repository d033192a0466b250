using JaldeZo.Ui.Services;

namespace JaldeZo.Ui.Platform;

/// <summary>Unidades fijas del equipo y su capacidad.</summary>
public interface IDriveCapacityProvider
{
    /// <summary>Raíces de las unidades fijas listas (p. ej. <c>C:\</c>).</summary>
    IReadOnlyList<string> GetFixedDriveRoots();

    /// <summary>Capacidad de la unidad, o null si no se puede leer.</summary>
    DriveSpaceSummary? GetCapacity(string driveRoot);
}
