using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Maps a chkdsk run result to a user-facing recovery status and summary.
/// </summary>
internal static class ChkdskResultMapper
{
    /// <summary>
    /// Detects chkdsk output indicating the volume was locked and the scan was scheduled
    /// for next reboot instead of running immediately.
    /// </summary>
    private static readonly string[] ScheduleMarkers =
    {
        "schedule this volume",
        "next time the system restarts",
        "programar",
        "próxima vez que se reinicie",
        "proxima vez que se reinicie",
    };

    /// <summary>
    /// Matches a chkdsk /F yes/no confirm prompt. Console chkdsk ends the
    /// locked-volume prompt with "(Y/N)" in English and "(S/N)" in Spanish; case-insensitive
    /// so "(y/n)" still registers as a prompt.
    /// </summary>
    private static readonly Regex YesNoPrompt =
        new(@"\((?:Y|S)/N\)", RegexOptions.IgnoreCase);

    public static (RepairStatus Status, string Summary) Map(ProcessRunResult result, bool fixErrors, string volume = "C:")
    {
        if (result.TimedOut)
        {
            return (RepairStatus.Failed, "CheckDisk superó el tiempo máximo de espera.");
        }

        // Scheduling text is checked before the exit code, because a locked volume is reported
        // through output rather than through a distinct code.
        if (MentionsScheduling(result.StandardOutput))
        {
            // Chkdsk wrote "next boot" text but the volume was locked, so
            // JaldeZo could not answer the interactive "(S/N)" confirm itself. The scan never
            // ran, so report an actionable state instead of a soft "scheduled" notice.
            if (IsUnansweredPrompt(result.StandardOutput))
            {
                // Only reached when scheduling text and a prompt appear together, meaning chkdsk
                // asked for confirmation and got none, so nothing was scheduled.
                return (RepairStatus.Failed,
                    "CheckDisk no pudo ejecutarse porque el volumen está en uso y NO se programó la " +
                    $"comprobación para el próximo reinicio (JaldeZo no puede responder la " +
                    $"pregunta S/N de chkdsk). Para hacerlo, abre un símbolo del sistema como administrador, " +
                    $"ejecuta «chkdsk {volume} /f» y responde S; después reinicia. También puedes reiniciar y " +
                    $"ejecutar chkdsk con el equipo recién iniciado.");
            }

            return (RepairStatus.Scheduled, "CheckDisk no pudo bloquear el volumen; se ejecutará en el próximo reinicio.");
        }

        // With fixErrors false, exit code 1 means errors were found but left in place, so it maps
        // to NeedsAttention rather than Success.
        return result.ExitCode switch
        {
            0 => (RepairStatus.NoIssuesFound, "Windows analizó el sistema de archivos y no encontró errores."),
            1 when fixErrors => (RepairStatus.Success, "Se encontraron errores en el sistema de archivos y fueron corregidos."),
            1 => (RepairStatus.NeedsAttention, "Se detectaron errores, pero no se corrigieron (modo solo lectura)."),
            2 or 3 => (RepairStatus.Failed,
                $"CheckDisk encontró errores que no se pudieron corregir (código {result.ExitCode})."),
            _ => (RepairStatus.Failed,
                $"CheckDisk falló con código de salida {result.ExitCode}."),
        };
    }

    /// <summary>
    /// Detects an unanswered chkdsk yes/no confirm prompt: a "(Y/N)"/"(S/N)" token in the output.
    /// </summary>
    private static bool IsUnansweredPrompt(string output)
    {
        // Only the "(Y/N)" or "(S/N)" token counts as a prompt; a bare question mark does not.
        return !string.IsNullOrEmpty(output)
            && YesNoPrompt.IsMatch(output);
    }

    /// <summary>
    /// Checks if the output mentions that the scan was scheduled instead of executed.
    /// </summary>
    private static bool MentionsScheduling(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return false;
        }

        foreach (var marker in ScheduleMarkers)
        {
            // Case-insensitive ordinal match, so marker casing does not matter, but the accented
            // and unaccented Spanish forms must each be listed.
            if (output.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
