using JaldeZo.Core.Interfaces;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.Games;

/// <summary>
/// Rollback con informe: obtiene el informe cuando la implementación del optimizador lo permite
/// y devuelve <c>null</c> si no.
/// </summary>
public sealed class GameRestoreReporter : IGameRestoreReporter
{
    private readonly IGameOptimizerService _optimizer;

    public GameRestoreReporter(IGameOptimizerService optimizer)
    {
        _optimizer = optimizer ?? throw new ArgumentNullException(nameof(optimizer));
    }

    /// <summary>
    /// Only GameOptimizerService can give a report. Any other implementation gets null and no
    /// restore is run here.
    /// </summary>
    public async Task<GameRollbackReport?> RestoreWithReportAsync(string gameId, CancellationToken cancellationToken)
    {
        return _optimizer is GameOptimizerService concrete
            ? await concrete.RestoreOriginalConfigWithReportAsync(gameId, cancellationToken).ConfigureAwait(true)
            : null;
    }
}
