/*
 * Three async calls each return a SystemHealthReport: a health evaluation, a health-score
 * evaluation and an automatic fix pass.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ISystemHealthService
{
    Task<SystemHealthReport> EvaluateHealthAsync(CancellationToken cancellationToken = default);
    Task<SystemHealthReport> EvaluateHealthScoreAsync(CancellationToken cancellationToken = default);
    Task<SystemHealthReport> AutoFixAsync(CancellationToken cancellationToken = default);
}
