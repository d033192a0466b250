/*
 * Turns a finished System File Checker run and an optional parsed CBS summary into one
 * RepairOperationResult. Build checks in order: timeout first, then whether the CBS data holds any
 * evidence, then whether a nonzero exit code contradicts a clean CBS status. Otherwise the CBS
 * status and summary pass through. Every path ends in Result, which takes counts from the CBS data
 * or zeros and copies the log path and run duration.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

internal static class SfcResultBuilder
{
    private const string OperationName = "SystemFileChecker";

    public static RepairOperationResult Build(ProcessRunResult run, CbsParseResult? cbs, string logPath)
    {
        if (run.TimedOut)
        {
            return Result(RepairStatus.Failed, "System File Checker superó el tiempo máximo de espera.", null, run, logPath);
        }

        if (cbs is null || !HasEvidence(cbs))
        {
            return BuildWithoutEvidence(run, logPath);
        }

        // A nonzero exit is a failure only when CBS reports Success or SinProblemas; any other CBS
        // status, such as CorruptoNoRecuperable with exit 1, is kept as reported.
        var processError = run.ExitCode != 0 &&
            cbs.Status is RepairStatus.Success or RepairStatus.SinProblemas;

        if (processError)
        {
            return Result(
                RepairStatus.Failed,
                $"System File Checker terminó con código {run.ExitCode}.",
                cbs,
                run,
                logPath);
        }

        return Result(cbs.Status, cbs.Summary, cbs, run, logPath);
    }

    /// <summary>
    /// Evidence means any nonzero count or an unrecoverable status, so a parse with all counts zero
    /// and another status is treated as no parse.
    /// </summary>
    private static bool HasEvidence(CbsParseResult cbs)
    {
        return cbs.FilesScanned > 0 ||
            cbs.FilesCorrupt > 0 ||
            cbs.FilesRepaired > 0 ||
            cbs.Status == RepairStatus.CorruptoNoRecuperable;
    }

    private static RepairOperationResult BuildWithoutEvidence(ProcessRunResult run, string logPath)
    {
        if (run.ExitCode != 0)
        {
            return Result(
                RepairStatus.Failed,
                $"System File Checker terminó con código {run.ExitCode}.",
                null,
                run,
                logPath);
        }

        // Exit 0 with no CBS evidence is still Success, with all counts zero.
        return Result(
            RepairStatus.Success,
            "System File Checker finalizó correctamente (código 0); CBS.log no aportó detalle de esta ejecución.",
            null,
            run,
            logPath);
    }

    private static RepairOperationResult Result(
        RepairStatus status,
        string summary,
        CbsParseResult? cbs,
        ProcessRunResult run,
        string logPath)
    {
        return new RepairOperationResult
        {
            OperationName = OperationName,
            Status = status,
            Summary = summary,
            FilesScanned = cbs?.FilesScanned ?? 0,
            FilesRepaired = cbs?.FilesRepaired ?? 0,
            FilesCorrupt = cbs?.FilesCorrupt ?? 0,
            AffectedFiles = cbs?.AffectedFiles ?? Array.Empty<string>(),
            LogFilePath = logPath,
            Duration = run.Duration
        };
    }
}
