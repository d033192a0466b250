namespace JaldeZo.Ui.Platform;

/// <summary>
/// Huella de un proceso: PID, hora de inicio y ruta del ejecutable. Un PID reutilizado por otro
/// programa tiene otra hora de inicio o ruta.
/// </summary>
public sealed record ProcessIdentity(int ProcessId, DateTime StartTimeUtc, string? ExecutablePath)
{
    /// <summary>Si <paramref name="other"/> es el mismo proceso; null nunca lo es.</summary>
    public bool Matches(ProcessIdentity? other) =>
        other is not null
        && other.ProcessId == ProcessId
        && other.StartTimeUtc == StartTimeUtc
        // An unread path is kept as null by one caller and as "" by another; both mean "unknown".
        && string.Equals(other.ExecutablePath ?? string.Empty, ExecutablePath ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
