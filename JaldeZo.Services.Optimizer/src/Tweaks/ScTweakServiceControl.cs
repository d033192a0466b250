using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Control real de servicios vía <c>sc.exe</c> (ruta absoluta, <c>UseShellExecute=false</c> a
/// través del runner) y lectura del tipo de inicio por el registro (la cuenta es de solo lectura,
/// así que leer del registro evita exigir elevación por una consulta).
/// </summary>
public sealed class ScTweakServiceControl : ITweakServiceControl
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Names are limited to letters, digits, '_', '.' and '-' because they are placed unquoted in
    /// the sc.exe arguments and the registry path.
    /// </summary>
    private static readonly Regex NamePattern = new("^[A-Za-z0-9_.\\-]{1,256}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only these four types are ever written; boot and system are reported by GetStartType but
    /// never set.
    /// </summary>
    private static readonly string[] Settable = { "auto", "delayed-auto", "demand", "disabled" };

    private const string ServicesKey = @"HKLM\SYSTEM\CurrentControlSet\Services";

    private readonly IRegistryAccessor _registry;
    private readonly IProcessRunner _runner;

    public ScTweakServiceControl(IRegistryAccessor registry, IProcessRunner runner)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <inheritdoc />
    public string? GetStartType(string serviceName)
    {
        if (!NamePattern.IsMatch(serviceName ?? string.Empty))
        {
            return null;
        }

        var key = $@"{ServicesKey}\{serviceName}";
        // A missing key or a non-numeric Start value gives null, not a default start type.
        if (!_registry.KeyExists(key) || !int.TryParse(_registry.GetValue(key, "Start")?.ToString(), out var start))
        {
            return null;
        }

        // Delayed start is stored separately from Start and only applies when Start is 2
        // (automatic).
        var delayed = _registry.GetValue(key, "DelayedAutostart")?.ToString() == "1";
        return start switch
        {
            0 => "boot",
            1 => "system",
            2 => delayed ? "delayed-auto" : "auto",
            3 => "demand",
            4 => "disabled",
            _ => null
        };
    }

    /// <inheritdoc />
    public async Task SetStartTypeAsync(string serviceName, string startType, CancellationToken cancellationToken)
    {
        // The start type must match one of the Settable entries exactly, with case-sensitive
        // comparison.
        if (!NamePattern.IsMatch(serviceName ?? string.Empty) || !Settable.Contains(startType))
        {
            throw new ArgumentException("Servicio o tipo de inicio no válido.");
        }

        // sc.exe exige el espacio tras 'start='.
        var result = await _runner.RunAsync("sc.exe", $"config {serviceName} start= {startType}", Timeout, requiresElevation: true, cancellationToken: cancellationToken);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"sc.exe no pudo cambiar '{serviceName}' (código {result.ExitCode}).");
        }
    }
}
