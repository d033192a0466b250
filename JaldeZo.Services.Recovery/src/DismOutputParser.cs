/*
 * Turns captured DISM text and its exit code into normalized results for ScanHealth, RestoreHealth
 * and component cleanup. Each parse method first rejects null or whitespace output as Failed, then
 * runs ordered case-insensitive phrase checks and regexes that cover English and Spanish wording
 * (Spanish with and without accents). The first branch that matches decides the status, so when
 * output holds several markers the order of the checks sets the result. The class keeps no
 * per-call state; it only reads the shared static regexes, and RestoreHealth takes its
 * repaired-file count from ParseRepairedCount.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Parser for DISM (Deployment Image Servicing and Management) captured output.
/// Interprets exit codes and standard/error output heuristics to produce normalized operation results.
/// </summary>
public sealed class DismOutputParser : IDismOutputParser
{
    /// <summary>
    /// Captures from "Error:" to the end of that line, since "." does not cross a newline; callers
    /// put the whole match, "Error:" prefix included, into the summary.
    /// </summary>
    private static readonly Regex _errorRegex =
        new(@"Error:\s*(\S+.*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// RestoreHealth and cleanup test this before the exit code, so a reboot notice outranks a
    /// nonzero exit code there.
    /// </summary>
    private static readonly Regex _rebootRegex =
        new(@"reboot (?:is )?required|requires? a reboot|reboot to complete|se requiere (?:un )?reinicio|requiere reiniciar|reinicio requerido", RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes a label, then colons or spaces, then a number made of digits, dots and commas, then an
    /// optional unit; "Space reclaimed: 1,5 GB" gives group 1 "1,5" and group 2 "GB".
    /// </summary>
    private static readonly Regex _reclaimedSpaceRegex =
        new(@"(?:Reclaimed(?:\s+Space)?|Space\s+reclaimed|Espacio\s+(?:reclamado|recuperado)(?:\s+del\s+almac[eé]n\s+de\s+componentes)?)[:\s]+([\d\.,]+)\s*(GB|MB|KB|Bytes|B)?", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 holds only digits, so the count parses without sign or separator handling.
    /// </summary>
    private static readonly Regex _packagesRemovedRegex =
        new(@"(?:Packages|Components|Paquetes|Componentes)\s+(?:removed|quitados|eliminados)[:\s]+(\d+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// These accessors return the same shared instances as the fields above; they create nothing
    /// new per call.
    /// </summary>
    private static Regex ErrorRegex() => _errorRegex;
    private static Regex RebootRegex() => _rebootRegex;
    private static Regex ReclaimedSpaceRegex() => _reclaimedSpaceRegex;
    private static Regex PackagesRemovedRegex() => _packagesRemovedRegex;

    // Repaired-file count for the healthy path. DISM reports it in two shapes we have
    // observed: "<N> files were repaired" and the Spanish "se repararon <N> archivos".
    private static readonly Regex _filesRepairedRegex =
        new(@"(?:(\d+)\s+(?:files?|archivos?)\s+(?:were\s+|was\s+)?(?:repaired|reparados?))|(?:se\s+repar(?:o|aron)\s+(\d+)\s+archivos?)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Extracts a verified repaired-file count from a DISM scan output, or null when the
    /// output does not report one. Callers MUST treat a null result as "count unknown".
    /// </summary>
    private static int? ParseRepairedCount(string output)
    {
        // Only the first matching phrase in the output is used; any later count lines are ignored.
        var match = _filesRepairedRegex.Match(output);
        if (!match.Success)
        {
            return null;
        }

        // Exactly one alternative matched, so only one group succeeded: group 1 for "5 files were
        // repaired", group 2 for "se repararon 3 archivos".
        var raw = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        // NumberStyles.None accepts plain digits only; a count too large for int fails to parse
        // and yields null, which callers treat as an unknown count.
        return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            ? count
            : null;
    }

    /// <inheritdoc />
    public RepairOperationResult ParseScanHealth(string output, int exitCode = 0)
    {
        // This guard must come first because the Contains calls below would throw on null output.
        if (string.IsNullOrWhiteSpace(output))
        {
            return new RepairOperationResult
            {
                OperationName = "DISM ScanHealth",
                Status = RepairStatus.Failed,
                Summary = "No output received from DISM ScanHealth."
            };
        }

        // English: "The component store cannot be repaired" (and "not repairable").
        // Spanish: "El almacén de componentes no se puede reparar" / "...no se pueden
        // reparar", or "no es reparable".
        if (output.Contains("cannot be repaired", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("not repairable", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("no se puede reparar", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("no se pueden reparar", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("no es reparable", StringComparison.OrdinalIgnoreCase))
        {
            // The unrepairable check runs before the repairable one, so output that holds both
            // phrases is reported as Failed. FilesCorrupt is a fixed 1 that marks corruption, not
            // a parsed count.
            return new RepairOperationResult
            {
                OperationName = "DISM ScanHealth",
                Status = RepairStatus.Failed,
                Summary = "The component store has been corrupted and cannot be repaired.",
                FilesCorrupt = 1
            };
        }

        // English: "The component store is repairable".
        // Spanish: "Se puede reparar el almacén de componentes" / "...el almacen de
        // componentes" (without accents), or the variant with "El ... se puede reparar".
        if (output.Contains("The component store is repairable", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Se puede reparar el almacén de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Se puede reparar el almacen de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("El almacén de componentes se puede reparar", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("El almacen de componentes se puede reparar", StringComparison.OrdinalIgnoreCase))
        {
            // A repairable store is not yet fixed, so the result is NeedsAttention rather than
            // Failed or Success.
            return new RepairOperationResult
            {
                OperationName = "DISM ScanHealth",
                Status = RepairStatus.NeedsAttention,
                Summary = "The component store is repairable.",
                FilesCorrupt = 1
            };
        }

        // English: "No component store corruption detected".
        // Spanish: "No se detectaron daños en el almacén de componentes" (also written
        // without accents), or the variant "No se detectó ningún daño en el almacén de
        // componentes".
        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron daños en el almacén de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron daños en el almacen de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron danos en el almacen de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectó ningún daño en el almacén de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detecto ningun daño en el almacen de componentes", StringComparison.OrdinalIgnoreCase))
        {
            // A recognised healthy phrase wins even when exitCode is nonzero, because the
            // exit-code check below is reached only when no status phrase matched.
            return new RepairOperationResult
            {
                OperationName = "DISM ScanHealth",
                Status = RepairStatus.NoIssuesFound,
                Summary = "No component store corruption detected.",
                FilesCorrupt = 0
            };
        }

        // An "Error:" line fails the scan even when the exit code is 0.
        if (exitCode != 0 || output.Contains("Error:", StringComparison.OrdinalIgnoreCase))
        {
            var errorMatch = ErrorRegex().Match(output);
            // Falls back to the exit code when no "Error:" line exists; exitCode 5 with no such
            // line gives "DISM ScanHealth failed: Exit code 5.".
            var errorMessage = errorMatch.Success ? errorMatch.Value : $"Exit code {exitCode}";

            return new RepairOperationResult
            {
                OperationName = "DISM ScanHealth",
                Status = RepairStatus.Failed,
                Summary = $"DISM ScanHealth failed: {errorMessage}."
            };
        }

        // Reached when no known phrase, no "Error:" text and a zero exit code; no file counts are
        // set.
        return new RepairOperationResult
        {
            OperationName = "DISM ScanHealth",
            Status = RepairStatus.Success,
            Summary = "DISM ScanHealth completed successfully."
        };
    }

    /// <inheritdoc />
    public RepairOperationResult ParseRestoreHealth(string output, int exitCode = 0)
    {
        // Same null or whitespace guard as ScanHealth, needed before any Contains or regex call.
        if (string.IsNullOrWhiteSpace(output))
        {
            return new RepairOperationResult
            {
                OperationName = "DISM RestoreHealth",
                Status = RepairStatus.Failed,
                Summary = "No output received from DISM RestoreHealth."
            };
        }

        // The reboot check comes before the error check, so output that asks for a reboot is
        // Scheduled even when the exit code is nonzero or an "Error:" line appears.
        if (RebootRegex().IsMatch(output))
        {
            return new RepairOperationResult
            {
                OperationName = "DISM RestoreHealth",
                Status = RepairStatus.Scheduled,
                Summary = "The restore operation completed successfully. A system reboot is required."
            };
        }

        // Unlike ScanHealth, errors are tested before the healthy phrase here, so an "Error:" line
        // outranks "No component store corruption detected".
        if (exitCode != 0 || output.Contains("Error:", StringComparison.OrdinalIgnoreCase))
        {
            var errorMatch = ErrorRegex().Match(output);
            var errorMessage = errorMatch.Success ? errorMatch.Value : $"Exit code {exitCode}";

            return new RepairOperationResult
            {
                OperationName = "DISM RestoreHealth",
                Status = RepairStatus.Failed,
                Summary = $"DISM RestoreHealth failed: {errorMessage}."
            };
        }

        // A clean store means nothing was repaired, so the count is a known 0 and not flagged as
        // unknown.
        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron daños en el almacén de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron daños en el almacen de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectaron danos en el almacen de componentes", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("No se detectó ningún daño en el almacén de componentes", StringComparison.OrdinalIgnoreCase))
        {
            return new RepairOperationResult
            {
                OperationName = "DISM RestoreHealth",
                Status = RepairStatus.NoIssuesFound,
                Summary = "No component store corruption detected.",
                FilesRepaired = 0
            };
        }

        // Successful completion lines. Spanish variants: "La operación de restauración
        // se completó correctamente", "Limpieza del almacén de componentes completada",
        // or the generic "La operación se completó correctamente". Spanish forms may be
        // written with or without accents, so match both variants.
        if (output.Contains("The restore operation completed successfully", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("corruption was repaired", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("The operation completed successfully", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("La operación de restauración se completó correctamente", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("La operacion de restauracion se completo correctamente", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("La operación se completó correctamente", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("La operacion se completo correctamente", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Limpieza del almacén de componentes completada", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Limpieza del almacen de componentes completada", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("se repararon los daños", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("se repararon los danos", StringComparison.OrdinalIgnoreCase))
        {
            // DISM can report a completed restore even when no count is stated; never
            // invent a repair count.
            var count = ParseRepairedCount(output);

            // With "5 files were repaired" this gives FilesRepaired 5 and FilesRepairedUnknown
            // false; with no count line it gives 0 and true, so 0 alone never means zero repairs.
            return new RepairOperationResult
            {
                OperationName = "DISM RestoreHealth",
                Status = RepairStatus.Success,
                Summary = "The restore operation completed successfully.",
                FilesRepaired = count ?? 0,
                FilesRepairedUnknown = count is null
            };
        }

        // Reached when exit code is 0, no "Error:" text and no known phrase; success is assumed
        // and the count is flagged unknown, with FilesRepaired left at its default.
        return new RepairOperationResult
        {
            OperationName = "DISM RestoreHealth",
            Status = RepairStatus.Success,
            Summary = "The operation completed successfully.",
            FilesRepairedUnknown = true
        };
    }

    /// <inheritdoc />
    public ComponentCleanupResult ParseComponentCleanup(string output, bool resetBase = false, int exitCode = 0)
    {
        // Empty output reports zero space and zero packages but still echoes the requested
        // resetBase flag.
        if (string.IsNullOrWhiteSpace(output))
        {
            return new ComponentCleanupResult(
                SpaceReclaimedBytes: 0,
                PackagesRemoved: 0,
                ResetBase: resetBase,
                Status: RepairStatus.Failed,
                Summary: "No output received from DISM.");
        }

        // Stays 0 when no reclaimed-space line matches or its number fails to parse.
        long reclaimedBytes = 0;
        var reclaimedMatch = ReclaimedSpaceRegex().Match(output);
        if (reclaimedMatch.Success)
        {
            // Commas become dots so a comma-decimal value such as "1,5" parses under the invariant
            // culture as 1.5.
            var rawVal = reclaimedMatch.Groups[1].Value.Replace(',', '.');
            if (double.TryParse(rawVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                // A missing unit is read as bytes; "Bytes" uppercases to "BYTES", which also falls
                // to the factor 1 below.
                var unit = reclaimedMatch.Groups[2].Success ? reclaimedMatch.Groups[2].Value.ToUpperInvariant() : "B";
                // Units are binary multiples: KB is 1024, MB is 1024², GB is 1024³.
                long factor = unit switch
                {
                    "GB" => 1024L * 1024 * 1024,
                    "MB" => 1024L * 1024,
                    "KB" => 1024L,
                    _ => 1L
                };
                // The cast truncates toward zero: 1.5 GB becomes 1.5 × 1073741824 = 1610612736
                // bytes.
                reclaimedBytes = (long)(val * factor);
            }
        }

        // Stays 0 when no packages line matches or the digits overflow int.
        int packagesRemovedCount = 0;
        var packagesMatch = PackagesRemovedRegex().Match(output);
        // The group holds only digits, so parsing the span directly avoids a substring allocation.
        if (packagesMatch.Success && int.TryParse(packagesMatch.Groups[1].ValueSpan, out var packagesVal))
        {
            packagesRemovedCount = packagesVal;
        }

        // Both counts are parsed before any status branch, so reboot, failure and success results
        // all carry them.
        if (RebootRegex().IsMatch(output))
        {
            return new ComponentCleanupResult(
                SpaceReclaimedBytes: reclaimedBytes,
                PackagesRemoved: packagesRemovedCount,
                ResetBase: resetBase,
                Status: RepairStatus.Scheduled,
                Summary: "Component store cleanup completed. System reboot is required.");
        }

        // A failed cleanup still reports any space and package counts DISM printed before the
        // error.
        if (exitCode != 0 || output.Contains("Error:", StringComparison.OrdinalIgnoreCase))
        {
            var errorMatch = ErrorRegex().Match(output);
            var errorMessage = errorMatch.Success ? errorMatch.Value : $"Exit code {exitCode}";

            return new ComponentCleanupResult(
                SpaceReclaimedBytes: reclaimedBytes,
                PackagesRemoved: packagesRemovedCount,
                ResetBase: resetBase,
                Status: RepairStatus.Failed,
                Summary: $"Component store cleanup failed: {errorMessage}.");
        }

        // Reached only with no reboot phrase, no "Error:" text and a zero exit code.
        return new ComponentCleanupResult(
            SpaceReclaimedBytes: reclaimedBytes,
            PackagesRemoved: packagesRemovedCount,
            ResetBase: resetBase,
            Status: RepairStatus.Success,
            Summary: "Component store cleanup completed successfully.");
    }
}
