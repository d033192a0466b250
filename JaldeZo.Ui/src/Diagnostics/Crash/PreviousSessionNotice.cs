using System.IO;
using JaldeZo.Ui.Dialogs;

namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Aviso al arrancar tras una sesión que no cerró en limpio: ofrece abrir el último informe de
/// última voluntad o, si no hay ninguno, la carpeta de diagnóstico.
/// </summary>
public static class PreviousSessionNotice
{
    /// <summary>Muestra el aviso si la sesión anterior terminó de forma anómala.</summary>
    public static void ShowIfNeeded(PreviousSession previous, string directory, IUserDialogs dialogs, Action<string> openInExplorer)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(openInExplorer);
        if (!previous.EndedAbnormally)
        {
            return;
        }

        var report = NewestReport(directory);
        var when = previous.StartedAt is { } started ? $" (iniciada el {started:dd/MM/yyyy HH:mm})" : string.Empty;
        var target = report ?? directory;
        var message =
            $"La sesión anterior de JaldeZo{when} no se cerró correctamente.\n\n" +
            (report is null
                ? "No quedó informe del fallo, pero la carpeta de diagnóstico guarda el latido y las últimas acciones."
                : "Se guardó un informe con lo que estaba pasando:\n" + report) +
            "\n\n¿Quieres abrirlo ahora?";

        if (dialogs.Confirm("Cierre inesperado", message))
        {
            openInExplorer(target);
        }
    }

    private static string? NewestReport(string directory)
    {
        try
        {
            // The timestamp in the name sorts as plain text, so the last one is the newest.
            return Directory.Exists(directory)
                ? Directory.GetFiles(directory, DiagnosticsPaths.ReportPrefix + "*.txt")
                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                    .FirstOrDefault()
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
