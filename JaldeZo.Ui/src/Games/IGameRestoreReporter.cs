using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.Games;

/// <summary>Restaura la configuración original de un juego y devuelve el informe por archivo (null si no hay informe).</summary>
public interface IGameRestoreReporter
{
    /// <summary>Restaura el juego <paramref name="gameId"/>.</summary>
    Task<GameRollbackReport?> RestoreWithReportAsync(string gameId, CancellationToken cancellationToken);
}
