namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Cómo terminó la sesión anterior según su expediente.
/// </summary>
/// <param name="EndedAbnormally">La sesión anterior empezó y no llegó a marcar su cierre limpio.</param>
/// <param name="StartedAt">Hora de inicio de esa sesión, si se pudo leer.</param>
public sealed record PreviousSession(bool EndedAbnormally, DateTime? StartedAt);
