/*
 * Builds a health report by starting from a score of 100 and subtracting penalties from up to four
 * optional services: junk storage, standby memory, enabled startup entries and suspicious
 * processes. Each penalty adds a Spanish issue text and a matching recommendation. Every service
 * call is null-checked and wrapped in a bare catch, so a missing or failing service adds no
 * penalty and leaves its report field at zero. AutoFixAsync runs junk cleaning, memory release,
 * disabling high-impact startup entries and the game boost, in that order. It then re-runs the
 * evaluation, so the report it returns reflects the state after the fixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Advanced system health scanner and 1-click auto-fixer.
/// Evaluates overall PC health score (0-100) based on junk bytes, standby RAM, high-impact startup apps, and security anomalies.
/// </summary>
public sealed class SystemHealthService : ISystemHealthService
{
    private readonly IDeepCleanerService? _cleanerService;
    private readonly IMemoryCleanerService? _memoryCleanerService;
    private readonly IStartupManagerService? _startupManagerService;
    private readonly ISecurityAuditorService? _securityAuditorService;
    private readonly IHardwareMonitorService? _hardwareMonitorService;
    private readonly IGameBoosterService? _gameBoosterService;
    private readonly ISystemOptimizerService? _optimizerService;

    /// <summary>
    /// When no cleaner service was supplied, this returns null; the null-forgiving operator only
    /// silences the compiler warning.
    /// </summary>
    public IDeepCleanerService CleanerService => _cleanerService!;

    /// <summary>
    /// Every dependency is optional. A null one makes the matching health check or fix step be
    /// skipped rather than throw.
    /// </summary>
    public SystemHealthService(
        IDeepCleanerService? cleanerService = null,
        IMemoryCleanerService? memoryCleanerService = null,
        IStartupManagerService? startupManagerService = null,
        ISecurityAuditorService? securityAuditorService = null,
        IHardwareMonitorService? hardwareMonitorService = null,
        IGameBoosterService? gameBoosterService = null,
        ISystemOptimizerService? optimizerService = null)
    {
        _cleanerService = cleanerService;
        _memoryCleanerService = memoryCleanerService;
        _startupManagerService = startupManagerService;
        _securityAuditorService = securityAuditorService;
        _hardwareMonitorService = hardwareMonitorService;
        _gameBoosterService = gameBoosterService;
        _optimizerService = optimizerService;
    }

    /// <summary>
    /// Delegates to EvaluateHealthAsync, so both entry points produce the same report.
    /// </summary>
    public Task<SystemHealthReport> EvaluateHealthScoreAsync(CancellationToken cancellationToken = default)
    {
        return EvaluateHealthAsync(cancellationToken);
    }

    public async Task<SystemHealthReport> EvaluateHealthAsync(CancellationToken cancellationToken = default)
    {
        // The largest possible deductions are 15 + 15 + 15 + 25 = 70, so these checks alone can
        // lower the score to 30 at most; the clamp below still bounds it to 0–100.
        int score = 100;
        var issues = new List<string>();
        var recommendations = new List<string>();

        long junkBytes = 0;
        int startupCount = 0;
        long standbyMb = 0;
        int anomaliesCount = 0;

        // 1. Storage/Junk
        if (_cleanerService != null)
        {
            try
            {
                junkBytes = await _cleanerService.EstimateJunkBytesAsync(cancellationToken);
                // A zero estimate falls back to a full scan, and only a positive scan total
                // replaces it. If the scan also finds nothing, junkBytes stays 0 and no storage
                // penalty applies.
                if (junkBytes == 0)
                {
                    var scan = await _cleanerService.ScanAsync(cancellationToken: cancellationToken);
                    if (scan != null && scan.TotalBytes > 0)
                    {
                        junkBytes = scan.TotalBytes;
                    }
                }

                // Converts bytes to binary gigabytes. For example, 12,884,901,888 bytes is 12.0
                // GB, which lands in the >= 10 branch and costs 15 points. The >= 15 and >= 10
                // tiers deduct the same 15 points and differ only in their message.
                double junkGb = junkBytes / (1024.0 * 1024.0 * 1024.0);
                if (junkGb >= 15)
                {
                    score -= 15;
                    issues.Add($"Almacenamiento: se encontraron {junkGb:F1} GB de archivos temporales y caché que ocupan espacio en disco.");
                    recommendations.Add("Ejecuta la limpieza profunda de 1 clic para eliminar archivos temporales obsoletos.");
                }
                else if (junkGb >= 10)
                {
                    score -= 15;
                    issues.Add($"Almacenamiento: se encontraron {junkGb:F1} GB de archivos basura y temporales pesados.");
                    recommendations.Add("Ejecuta la limpieza profunda de 1 clic para recuperar espacio en disco.");
                }
                else if (junkGb >= 5)
                {
                    score -= 10;
                    issues.Add($"Almacenamiento: se encontraron {junkGb:F1} GB de archivos temporales innecesarios.");
                    recommendations.Add("Limpia las cachés del sistema y los archivos basura para recuperar espacio.");
                }
                else if (junkGb >= 1)
                {
                    score -= 5;
                    issues.Add($"Almacenamiento: se detectaron {junkGb:F1} GB de archivos temporales.");
                    recommendations.Add("Limpia la caché y los archivos temporales.");
                }
            }
            catch { /* Ignore scan errors */ }
        }

        // 2. Memory
        if (_memoryCleanerService != null)
        {
            try
            {
                standbyMb = await _memoryCleanerService.GetStandbyMemoryMbAsync(cancellationToken);
                // The thresholds compare megabytes directly, while the message shows gigabytes.
                // For example, 4096 MB passes the 3000 test, costs 10 points and prints as 4.0 GB.
                // Anything under 3000 MB adds nothing.
                double standbyGb = standbyMb / 1024.0;
                if (standbyMb >= 6000)
                {
                    score -= 15;
                    issues.Add($"Memoria: la caché en espera consume {standbyGb:F1} GB de RAM.");
                    recommendations.Add("Libera la lista de memoria en espera para evitar tirones con cargas pesadas.");
                }
                else if (standbyMb >= 3000)
                {
                    score -= 10;
                    issues.Add($"Memoria: la lista en espera retiene {standbyGb:F1} GB de memoria en caché.");
                    recommendations.Add("Libera la lista de memoria en espera.");
                }
            }
            catch { }
        }

        // 3. Startup Apps
        if (_startupManagerService != null)
        {
            try
            {
                var startups = await _startupManagerService.GetAllStartupEntriesAsync(cancellationToken);
                // Only enabled entries are counted; disabled ones never affect the score.
                var enabled = startups.Where(e => e.IsEnabled).ToList();
                startupCount = enabled.Count;

                // The high-impact rule is tested first and the branches are exclusive. With 3
                // high-impact entries among 10 enabled ones, only the 15-point penalty applies,
                // not the extra 10 for having more than 8.
                var highImpactCount = enabled.Count(e => e.Impact == StartupImpact.High);
                if (highImpactCount >= 3)
                {
                    score -= 15;
                    issues.Add($"Inicio: {highImpactCount} aplicaciones de alto impacto retrasan el arranque del sistema.");
                    recommendations.Add("Desactiva las aplicaciones de inicio de alto impacto que no necesites.");
                }
                else if (startupCount > 8)
                {
                    score -= 10;
                    issues.Add($"Inicio: {startupCount} programas se ejecutan automáticamente al iniciar sesión.");
                    recommendations.Add("Revisa y desactiva las aplicaciones de inicio que no necesites.");
                }
                else if (startupCount > 5)
                {
                    score -= 5;
                    issues.Add($"Inicio: {startupCount} programas de inicio activos.");
                    recommendations.Add("Desactiva las entradas de inicio no esenciales.");
                }
            }
            catch { }
        }

        // 4. Security Anomalies
        if (_securityAuditorService != null)
        {
            try
            {
                var anomalies = await _securityAuditorService.GetSuspiciousProcessesAsync(cancellationToken);
                // Two or more suspicious processes cost 25 points and exactly one costs 15, the
                // heaviest penalties in the scan.
                anomaliesCount = anomalies.Count;
                if (anomaliesCount >= 2)
                {
                    score -= 25;
                    issues.Add($"Seguridad: se detectaron {anomaliesCount} procesos sospechosos o sin firma activos en memoria.");
                    recommendations.Add("Revisa los procesos en ejecución y finaliza las amenazas sospechosas.");
                }
                else if (anomaliesCount == 1)
                {
                    score -= 15;
                    issues.Add($"Seguridad: se detectó {anomaliesCount} proceso con indicadores de riesgo elevado o amenaza.");
                    recommendations.Add("Inspecciona y finaliza el proceso sospechoso.");
                }
            }
            catch { }
        }

        score = Math.Clamp(score, 0, 100);
        // Every deduction also adds an issue, so in practice this flag is true exactly when at
        // least one issue was recorded.
        bool canAutoFix = issues.Count > 0 || score < 95;

        return new SystemHealthReport
        {
            Score = score,
            JunkBytesFound = junkBytes,
            StartupAppsCount = startupCount,
            StandbyMemoryMb = standbyMb,
            SecurityAnomaliesCount = anomaliesCount,
            IssuesList = issues,
            RecommendedActions = recommendations,
            CanAutoFix = canAutoFix
        };
    }

    public async Task<SystemHealthReport> AutoFixAsync(CancellationToken cancellationToken = default)
    {
        // 1. Clean junk
        if (_cleanerService != null)
        {
            try
            {
                // The token is the only argument passed; all other cleaning options are left at
                // the service's defaults.
                await _cleanerService.CleanAllAsync(cancellationToken: cancellationToken);
            }
            catch { }
        }

        // 2. Clean memory
        if (_memoryCleanerService != null)
        {
            try
            {
                await _memoryCleanerService.CleanMemoryAsync(true, true, cancellationToken);
            }
            catch { }
        }

        // 3. Disable high-impact startup apps
        if (_startupManagerService != null)
        {
            try
            {
                var startups = await _startupManagerService.GetAllStartupEntriesAsync(cancellationToken);
                // Disables only entries that are both enabled and High impact, the same set that
                // triggers the 15-point startup penalty. Because the try wraps the whole loop, a
                // failure on one entry stops the remaining toggles.
                foreach (var entry in startups.Where(e => e.IsEnabled && e.Impact == StartupImpact.High))
                {
                    // Passing false turns the entry off; it is not removed.
                    await _startupManagerService.ToggleStartupEntryAsync(entry, false, cancellationToken);
                }
            }
            catch { }
        }

        // 4. Enable gaming mode booster defaults
        if (_gameBoosterService != null)
        {
            try
            {
                await _gameBoosterService.EnableGameBoostAsync(cancellationToken);
            }
            catch { }
        }

        // The bare catch blocks above also swallow OperationCanceledException, so a cancelled step
        // is skipped rather than aborting the run. The same token is then used for this final
        // re-evaluation, whose report shows what the fixes actually changed.
        return await EvaluateHealthAsync(cancellationToken);
    }
}
