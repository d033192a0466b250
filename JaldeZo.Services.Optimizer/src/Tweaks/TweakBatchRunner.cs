using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Aplica varios ajustes como una sola operación: un punto de
/// restauración antes del lote, progreso, cancelación limpia y errores por ajuste.
/// </summary>
/// <remarks>
/// <para>Invoca el motor, no lo modifica: el journal y la verificación son de
/// <see cref="ITweakEngine"/>. Este tipo solo orquesta el lote.</para>
/// <para>Un ajuste ya escrito no se revierte al cancelar ni al fallar a mitad: queda
/// registrado en el journal y se revierte con su propia acción.</para>
/// </remarks>
public sealed class TweakBatchRunner
{
    private const string RestorePointDescription = "JaldeZo: ajustes riesgosos";

    private readonly ITweakEngine _engine;
    private readonly ISafetyNetService _safetyNet;

    public TweakBatchRunner(ITweakEngine engine, ISafetyNetService safetyNet)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _safetyNet = safetyNet ?? throw new ArgumentNullException(nameof(safetyNet));
    }

    /// <summary>Aplica los ajustes en orden y devuelve el resultado de cada uno.</summary>
    public async Task<TweakBatchResult> RunAsync(
        IReadOnlyList<TweakDefinition> tweaks,
        IProgress<TweakProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweaks);

        // Results are added in request order, one per tweak, even after cancellation, so the list
        // always has tweaks.Count entries.
        var items = new List<TweakBatchItemResult>();
        string? restoreFailure = null;

        bool hasRisky = tweaks.Any(t => t.Risk == TweakRisk.Risky);
        // A batch with no risky tweak needs no restore point, so it counts as covered; with a
        // risky one it stays false until the point is created.
        bool restoreOk = !hasRisky;                       // nada riesgoso → nada que resguardar
        bool cancelled = false;

        if (hasRisky)
        {
            var restore = await TryCreateRestorePointAsync(cancellationToken);
            restoreOk = restore.Ok;
            restoreFailure = restore.Failure;
            // If cancelled while creating the point, every tweak below is reported as cancelled
            // and nothing is applied.
            cancelled = restore.Cancelled;                 // canceló durante el punto: sale sin tocar nada
        }

        for (int i = 0; i < tweaks.Count; i++)
        {
            var tweak = tweaks[i];

            // Cancellation is sticky: once set it is never cleared, so every later tweak is
            // reported as not applied rather than started.
            cancelled |= cancellationToken.IsCancellationRequested;
            var result = cancelled
                ? TweakApplyResult.Failed("Cancelado: este ajuste no se aplicó.")
                : await ApplyOneAsync(tweak, restoreOk, restoreFailure, cancellationToken);

            // The engine's cancellation is caught in ApplyOneAsync and returned as a message
            // starting with "Cancelado", so this prefix is the only signal that stops the
            // remaining tweaks. Changing that wording breaks cancellation.
            if (result.Message.StartsWith("Cancelado", StringComparison.Ordinal))
            {
                cancelled = true;
            }

            // Index is 1-based, so the last report has Index equal to Total, for example 3 of 3.
            progress?.Report(new TweakProgress(i + 1, tweaks.Count, tweak.Id, result));
            items.Add(new TweakBatchItemResult(tweak.Id, result));
        }

        // RestorePointMessage is null when the point was created or never needed; when present, it
        // also appears in each skipped risky tweak's message.
        return new TweakBatchResult(items, cancelled, restoreFailure);
    }

    /// <summary>True si el punto de restauración se creó; si no, la causa.</summary>
    private async Task<(bool Ok, string? Failure, bool Cancelled)> TryCreateRestorePointAsync(CancellationToken ct)
    {
        try
        {
            // Any failure here other than cancellation is kept as text, so safe tweaks in the
            // batch still run.
            await _safetyNet.CreateRestorePointAsync(RestorePointDescription, RestorePointType.ApplicationInstall, ct);
            return (true, null, false);
        }
        catch (OperationCanceledException)
        {
            // Canceló durante el punto: salir antes de aplicar nada.
            return (false, "Cancelado antes de crear el punto de restauración.", true);
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo crear el punto de restauración previo: {ex.Message}", false);
        }
    }

    private async Task<TweakApplyResult> ApplyOneAsync(
        TweakDefinition tweak, bool restoreOk, string? restoreFailure, CancellationToken ct)
    {
        // A risky tweak never runs without a restore point, but non-risky tweaks in the same batch
        // still run.
        if (tweak.Risk == TweakRisk.Risky && !restoreOk)
        {
            return TweakApplyResult.Failed(
                $"No se aplicó: un ajuste riesgoso exige un punto de restauración previo. {restoreFailure}");
        }

        try
        {
            // Exceptions are turned into per-tweak results so one failing tweak does not stop the
            // rest of the batch.
            return await _engine.ApplyAsync(tweak, ct);
        }
        catch (OperationCanceledException)
        {
            return TweakApplyResult.Failed(
                "Cancelado: lo ya escrito de este ajuste queda registrado y se puede revertir.");
        }
        catch (Exception ex)
        {
            return TweakApplyResult.Failed($"Error inesperado: {ex.Message}");
        }
    }
}
