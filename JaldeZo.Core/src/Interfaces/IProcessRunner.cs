/*
 * Two entry points run either a program with arguments or a PowerShell script. Both share the same
 * optional timeout, elevation flag and cancellation, and both return a ProcessRunResult.
 */
namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Abstraction over System.Diagnostics.Process that allows for testability.
/// </summary>
public interface IProcessRunner
{
    Task<ProcessRunResult> RunAsync(
        string fileName,
        string arguments,
        TimeSpan? timeout = null,
        bool requiresElevation = false,
        CancellationToken cancellationToken = default);

    Task<ProcessRunResult> RunPowerShellAsync(
        string script,
        TimeSpan? timeout = null,
        bool requiresElevation = false,
        CancellationToken cancellationToken = default);
}
