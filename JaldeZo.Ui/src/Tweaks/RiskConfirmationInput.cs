namespace JaldeZo.Ui.Tweaks;

/// <summary>Lo que la persona ha confirmado en el panel de aplicar.</summary>
public sealed record RiskConfirmationInput(bool Understood, string TypedWord, bool IrreversibleAcknowledged);
