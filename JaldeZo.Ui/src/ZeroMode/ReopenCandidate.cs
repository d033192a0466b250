namespace JaldeZo.Ui.ZeroMode;

/// <summary>Programa cerrado que se puede volver a abrir tras el Modo Cierre Cero.</summary>
public sealed record ReopenCandidate(string DisplayName, string ExecutablePath, string Reason, bool IsMarked);
