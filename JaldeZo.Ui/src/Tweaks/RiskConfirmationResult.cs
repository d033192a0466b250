namespace JaldeZo.Ui.Tweaks;

/// <summary>Resultado de <see cref="RiskConfirmationPolicy.Evaluate"/>: los pasos que aún faltan (vacío = se puede aplicar).</summary>
public sealed record RiskConfirmationResult(IReadOnlyList<RiskConfirmationStep> MissingSteps);
