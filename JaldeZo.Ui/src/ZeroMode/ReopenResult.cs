namespace JaldeZo.Ui.ZeroMode;

/// <summary>Resultado de volver a abrir un programa.</summary>
public sealed record ReopenResult(ReopenCandidate Candidate, bool Success, string Message);
