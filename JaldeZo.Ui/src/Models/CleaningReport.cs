namespace JaldeZo.Ui.Models;

/// <summary>Resultado de una limpieza: bytes liberados, archivos borrados, archivos en uso omitidos y el registro.</summary>
public sealed record CleaningReport(long BytesFreed, int FilesDeleted, int ItemsSkipped, IReadOnlyList<string> Logs);
