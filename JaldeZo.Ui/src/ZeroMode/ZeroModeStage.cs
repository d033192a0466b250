namespace JaldeZo.Ui.ZeroMode;

/// <summary>Fase de <see cref="ZeroModeSession"/>: Idle → Reviewing → Review → Closing → ForceDecision? → Forcing → Report.</summary>
public enum ZeroModeStage
{
    Idle,
    Reviewing,
    Review,
    Closing,
    ForceDecision,
    Forcing,
    Report,
}
