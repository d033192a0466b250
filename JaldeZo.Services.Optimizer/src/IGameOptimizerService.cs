using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>Detección y optimización de la configuración de juegos compatibles.</summary>
public interface IGameOptimizerService
{
    /// <summary>Juegos compatibles, instalados o no, con su estado.</summary>
    Task<IReadOnlyList<DetectedGame>> ScanSupportedGamesAsync();

    /// <summary>Vista previa ajuste por ajuste, o null si el juego no la admite.</summary>
    Task<GameProfilePreview?> PreviewOptimizationAsync(string gameId, CancellationToken ct = default);

    /// <summary>Optimiza el juego entero y devuelve el informe por archivo.</summary>
    Task<GameOptimizationReport> OptimizeGameWithReportAsync(string gameId, CancellationToken ct = default);

    /// <summary>Aplica solo los ajustes elegidos (ids estables de la vista previa).</summary>
    Task<GameOptimizationReport> OptimizeGameWithReportAsync(string gameId, IReadOnlyCollection<string> selectedIds, CancellationToken ct = default);

    /// <summary>True si la configuración del juego ya lleva los ajustes.</summary>
    Task<bool> IsGameOptimizedAsync(string gameId);

    /// <summary>Restaura la configuración original guardada.</summary>
    Task<bool> RestoreOriginalConfigAsync(string gameId);
}
