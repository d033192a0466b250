/*
 * Implements IPowerSettingControl by running powercfg.exe through IProcessRunner with a 30-second
 * timeout. Every scheme, subgroup and setting is checked with PowerSettingRules.IsGuid before it
 * goes into an argument string. Reads run without elevation and turn a failed run into null.
 * Writes and reactivation request elevation and throw on failure. RefreshAsync asks
 * GetActiveSchemeAsync first, so /setactive only ever targets the scheme already active.
 */
using System.Globalization;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Control real de ajustes de energía vía <c>powercfg.exe</c> (ruta absoluta, sin shell).</summary>
public sealed class PowercfgSettingControl : IPowerSettingControl
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const string Tool = "powercfg.exe";

    private readonly IProcessRunner _runner;

    public PowercfgSettingControl(IProcessRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <inheritdoc />
    public async Task<string?> GetActiveSchemeAsync(CancellationToken cancellationToken)
    {
        var result = await _runner.RunAsync(Tool, "/getactivescheme", Timeout, cancellationToken: cancellationToken);
        return result.IsSuccess ? PowercfgOutputParser.ParseActiveScheme(result.StandardOutput) : null;
    }

    /// <inheritdoc />
    public async Task<PowerIndexes?> ReadAsync(string scheme, string subgroup, string setting, CancellationToken cancellationToken)
    {
        // Non-GUID input returns null, the same result as a failed query, and never reaches the
        // command line.
        if (!AllGuids(scheme, subgroup, setting))
        {
            return null;
        }

        // A successful run can still yield null if PowercfgOutputParser finds no indexes in the
        // output.
        var result = await _runner.RunAsync(Tool, $"/query {scheme} {subgroup} {setting}", Timeout, cancellationToken: cancellationToken);
        return result.IsSuccess ? PowercfgOutputParser.ParseIndexes(result.StandardOutput) : null;
    }

    /// <inheritdoc />
    public async Task WriteAsync(string scheme, string subgroup, string setting, PowerSource source, uint value, CancellationToken cancellationToken)
    {
        if (!AllGuids(scheme, subgroup, setting))
        {
            throw new ArgumentException("Plan, subgrupo o ajuste de energía no válido.");
        }

        // Invariant formatting keeps the index as plain digits whatever the process culture.
        var verb = source == PowerSource.Ac ? "/setacvalueindex" : "/setdcvalueindex";
        var text = value.ToString(CultureInfo.InvariantCulture);
        var result = await _runner.RunAsync(Tool, $"{verb} {scheme} {subgroup} {setting} {text}", Timeout, requiresElevation: true, cancellationToken: cancellationToken);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"powercfg no pudo cambiar el ajuste (código {result.ExitCode}).");
        }
    }

    /// <inheritdoc />
    public async Task RefreshAsync(string scheme, CancellationToken cancellationToken)
    {
        if (!PowerSettingRules.IsGuid(scheme))
        {
            throw new ArgumentException("Plan de energía no válido.");
        }

        // /setactive solo si el plan sigue activo: sin esa guarda, escribir sobre un plan que
        // no es el activo lo activaría como efecto colateral, desviando el atajo.
        var active = await GetActiveSchemeAsync(cancellationToken);
        // GUID text may differ in case between callers and powercfg output. A failed active-scheme
        // query gives null here, which also skips the reapply.
        if (!string.Equals(active, scheme, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var reapply = await _runner.RunAsync(Tool, $"/setactive {scheme}", Timeout, requiresElevation: true, cancellationToken: cancellationToken);
        if (!reapply.IsSuccess)
        {
            throw new InvalidOperationException($"powercfg no pudo reaplicar el plan activo (código {reapply.ExitCode}).");
        }
    }

    /// <summary>
    /// Shared by ReadAsync and WriteAsync so both reject the same inputs.
    /// </summary>
    private static bool AllGuids(string a, string b, string c) =>
        PowerSettingRules.IsGuid(a) && PowerSettingRules.IsGuid(b) && PowerSettingRules.IsGuid(c);
}
