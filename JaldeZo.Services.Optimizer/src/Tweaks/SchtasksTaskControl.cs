/*
 * Implements IScheduledTaskControl by running schtasks.exe through IProcessRunner with a 30-second
 * timeout. The task path is validated and screened against forbidden paths before it is quoted
 * into the arguments. Reading returns null for a rejected path, a failed run, or XML that
 * ScheduledTaskXml cannot parse. Changing requests elevation and throws on rejection or failure.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Control real de tareas programadas vía <c>schtasks.exe</c> (ruta absoluta, sin shell).
/// Lectura por <c>/Query /XML</c> (formato estable y parseable con seguridad).
/// </summary>
public sealed class SchtasksTaskControl : IScheduledTaskControl
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const string Tool = "schtasks.exe";

    private readonly IProcessRunner _runner;

    public SchtasksTaskControl(IProcessRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <inheritdoc />
    public async Task<bool?> GetEnabledAsync(string taskPath, CancellationToken cancellationToken)
    {
        if (!IsAllowed(taskPath))
        {
            return null;
        }

        // The XML output is read through ScheduledTaskXml.ParseEnabled, which treats an absent
        // Enabled element as enabled.
        var result = await _runner.RunAsync(Tool, $"/Query /TN \"{taskPath}\" /XML", Timeout, cancellationToken: cancellationToken);
        return result.IsSuccess ? ScheduledTaskXml.ParseEnabled(result.StandardOutput) : null;
    }

    /// <inheritdoc />
    public async Task SetEnabledAsync(string taskPath, bool enabled, CancellationToken cancellationToken)
    {
        if (!IsAllowed(taskPath))
        {
            throw new ArgumentException("Ruta de tarea programada no válida o protegida.");
        }

        var flag = enabled ? "/ENABLE" : "/DISABLE";
        var result = await _runner.RunAsync(Tool, $"/Change /TN \"{taskPath}\" {flag}", Timeout, requiresElevation: true, cancellationToken: cancellationToken);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"schtasks no pudo cambiar la tarea (código {result.ExitCode}).");
        }
    }

    /// <summary>
    /// Both checks must pass: the path must be valid, and ForbiddenReason must return null.
    /// </summary>
    private static bool IsAllowed(string taskPath) =>
        ScheduledTaskPath.IsValid(taskPath) && ScheduledTaskPath.ForbiddenReason(taskPath) is null;
}
