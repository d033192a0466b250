using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Programa reconocido con su información e identidad.
/// </summary>
/// <param name="Key">Identificador estable del programa.</param>
/// <param name="Name">Nombre ejecutable visible.</param>
/// <param name="Path">Ruta del programa.</param>
/// <param name="Category">Categoría inferida.</param>
/// <param name="Reason">Justificación en lenguaje llano.</param>
/// <param name="IsProtected">Proceso protegido.</param>
/// <param name="IsLocked">Programa bloqueado.</param>
/// <param name="IsDynamic">Programa dinámico.</param>
/// <param name="Processes">Procesos vivos clasificados bajo este programa.</param>
public sealed record ZeroModeProgram(
    string            Key,
    string            Name,
    string            Path,
    ZeroModeCategory  Category,
    string            Reason,
    bool              IsProtected,
    bool              IsLocked,
    bool              IsDynamic,
    IReadOnlyList<ClassifiedProcess> Processes,
    string DisplayName = "" /* editable; vacío -> Name */,
    bool CanChange = true)
{
    /// <summary>Etiqueta para usuario: <see cref="DisplayName"/>, o <see cref="Name"/> si está vacía.</summary>
    public string Label => DisplayName.Length > 0 ? DisplayName : Name;

    /// <summary>Número de procesos vivos clasificados bajo este programa.</summary>
    public int ProcessCount => Processes.Count;

    /// <summary>Consumo acumulado de memoria de todos sus procesos vivos en bytes.</summary>
    public long MemoryBytes => Processes.Sum(p => p.Process.MemoryBytes);

    /// <summary>Al menos uno de sus procesos tiene una ventana visible.</summary>
    public bool HasWindow => Processes.Any(p => p.Process.HasVisibleWindow);

    /// <summary>
    /// Verdadero para las categorías <c>VpnRemote</c> y <c>PlatformComponent</c>; <c>false</c> en los demás casos.
    /// </summary>
    public bool RequiresAdvanced => Category is ZeroModeCategory.PlatformComponent or ZeroModeCategory.VpnRemote;

    /// <summary>
    /// Verdadero cuando la categoría corresponde a una aplicación de usuario.
    /// </summary>
    public bool IsUserApp => Category is
        ZeroModeCategory.UserProgram or
        ZeroModeCategory.GameLauncher or
        ZeroModeCategory.GameRunning or
        ZeroModeCategory.CloudSync;
}
