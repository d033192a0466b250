namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Avance de un lote: el que acaba de aplicar (1-based) y su resultado.</summary>
public sealed record TweakProgress(int Index, int Total, string TweakId, TweakApplyResult Result);

/// <summary>Resultado de aplicar un ajuste dentro de un lote.</summary>
public sealed record TweakBatchItemResult(string TweakId, TweakApplyResult Result);

/// <summary>Resultado de un lote: uno por ajuste en el orden pedido.</summary>
public sealed record TweakBatchResult(
    IReadOnlyList<TweakBatchItemResult> Items,
    bool Cancelled,
    string? RestorePointMessage);
