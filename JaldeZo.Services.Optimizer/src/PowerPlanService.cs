using System.Globalization;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer.Tweaks;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Planes de energía y topes del procesador vía <c>powercfg.exe</c>. El perfil gamer usa
/// Máximo rendimiento: se activa el que ya exista y solo se duplica el plan oculto si falta.
/// </summary>
public sealed class PowerPlanService : IPowerPlanService
{
    private const string Tool = "powercfg.exe";
    private const string ProcessorSubgroup = "SUB_PROCESSOR";
    private const string MinState = "PROCTHROTTLEMIN";
    private const string MaxState = "PROCTHROTTLEMAX";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly IProcessRunner _runner;

    public PowerPlanService(IProcessRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <inheritdoc />
    public async Task<PowerProfileInfo> GetCurrentProfileAsync(CancellationToken cancellationToken = default)
    {
        var active = await RunAsync("/getactivescheme", false, cancellationToken).ConfigureAwait(false);
        var plan = active is null ? [] : PowercfgOutputParser.ParseSchemes(active);
        if (plan.Count == 0)
        {
            return new PowerProfileInfo
            {
                ProfileType = PowerProfileType.Custom, Name = "No detectado", SchemeGuid = string.Empty,
                MinProcessorState = 0, MaxProcessorState = 0, IsDetected = false,
            };
        }

        var caps = await GetProcessorStateCapsAsync(cancellationToken).ConfigureAwait(false);
        return Describe(plan[0].Guid, plan[0].Name, true, caps.MinState, caps.MaxState);
    }

    /// <inheritdoc />
    public async Task<bool> ApplyProfileAsync(PowerProfileType profileType, CancellationToken cancellationToken = default)
    {
        Guid? scheme = profileType switch
        {
            PowerProfileType.EcoMeetings => PowerSchemes.PowerSaver,
            PowerProfileType.Balanced => PowerSchemes.Balanced,
            PowerProfileType.HighPerformance => PowerSchemes.HighPerformance,
            PowerProfileType.GamerUltimate => await FindOrCreateUltimateAsync(cancellationToken).ConfigureAwait(false),
            _ => null,
        };
        return scheme is { } guid && await SetActiveSchemeAsync(guid, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> SetProcessorStateCapsAsync(int minState, int maxState, CancellationToken cancellationToken = default)
    {
        if (minState is < 0 or > 100 || maxState is < 1 or > 100 || minState > maxState)
        {
            return false;
        }

        foreach (var verb in new[] { "/setacvalueindex", "/setdcvalueindex" })
        {
            if (await RunAsync($"{verb} SCHEME_CURRENT {ProcessorSubgroup} {MinState} {minState.ToString(CultureInfo.InvariantCulture)}", true, cancellationToken).ConfigureAwait(false) is null
                || await RunAsync($"{verb} SCHEME_CURRENT {ProcessorSubgroup} {MaxState} {maxState.ToString(CultureInfo.InvariantCulture)}", true, cancellationToken).ConfigureAwait(false) is null)
            {
                return false;
            }
        }

        // Reapplying the active scheme makes the new indexes take effect.
        return await RunAsync("/setactive SCHEME_CURRENT", true, cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <inheritdoc />
    public async Task<ProcessorStateCap> GetProcessorStateCapsAsync(CancellationToken cancellationToken = default)
    {
        var min = await QueryAsync(MinState, cancellationToken).ConfigureAwait(false);
        var max = await QueryAsync(MaxState, cancellationToken).ConfigureAwait(false);
        return new ProcessorStateCap
        {
            MinStateAc = (int)(min?.Ac ?? 0), MinStateDc = (int)(min?.Dc ?? 0),
            MaxStateAc = (int)(max?.Ac ?? 0), MaxStateDc = (int)(max?.Dc ?? 0),
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PowerProfileInfo>> GetAvailableProfilesAsync(CancellationToken cancellationToken = default)
    {
        var list = await RunAsync("/list", false, cancellationToken).ConfigureAwait(false);
        return list is null
            ? []
            : PowercfgOutputParser.ParseSchemes(list).Select(p => Describe(p.Guid, p.Name, p.IsActive, 0, 0)).ToList();
    }

    /// <inheritdoc />
    public async Task<bool> SetActiveSchemeAsync(Guid schemeGuid, CancellationToken cancellationToken = default) =>
        schemeGuid != Guid.Empty
        && await RunAsync("/setactive " + schemeGuid.ToString("D"), false, cancellationToken).ConfigureAwait(false) is not null;

    private static PowerProfileInfo Describe(Guid guid, string name, bool active, int min, int max) => new()
    {
        ProfileType = guid == PowerSchemes.Balanced ? PowerProfileType.Balanced
            : guid == PowerSchemes.HighPerformance ? PowerProfileType.HighPerformance
            : guid == PowerSchemes.PowerSaver ? PowerProfileType.EcoMeetings
            : guid == PowerSchemes.Ultimate || PowerSchemes.IsUltimateName(name) ? PowerProfileType.GamerUltimate
            : PowerProfileType.Custom,
        Name = name,
        SchemeGuid = guid.ToString("D"),
        MinProcessorState = min,
        MaxProcessorState = max,
        IsActive = active,
    };

    /// <summary>El plan de Máximo rendimiento ya listado o, si no hay, una copia nueva del plan oculto.</summary>
    private async Task<Guid?> FindOrCreateUltimateAsync(CancellationToken ct)
    {
        var list = await RunAsync("/list", false, ct).ConfigureAwait(false);
        var plans = list is null ? [] : PowercfgOutputParser.ParseSchemes(list);
        var existing = plans.FirstOrDefault(p => p.Guid == PowerSchemes.Ultimate);
        if (existing == default)
        {
            existing = plans.FirstOrDefault(p => PowerSchemes.IsUltimateName(p.Name));
        }

        if (existing != default)
        {
            return existing.Guid;
        }

        var created = await RunAsync("-duplicatescheme " + PowerSchemes.Ultimate.ToString("D"), true, ct).ConfigureAwait(false);
        var copy = created is null ? [] : PowercfgOutputParser.ParseSchemes(created);
        return copy.Count > 0 ? copy[0].Guid : null;
    }

    private async Task<PowerIndexes?> QueryAsync(string setting, CancellationToken ct)
    {
        var output = await RunAsync($"/query SCHEME_CURRENT {ProcessorSubgroup} {setting}", false, ct).ConfigureAwait(false);
        return output is null ? null : PowercfgOutputParser.ParseIndexes(output);
    }

    /// <summary>Salida estándar de powercfg, o null si falló.</summary>
    private async Task<string?> RunAsync(string arguments, bool elevated, CancellationToken ct)
    {
        var result = await _runner.RunAsync(Tool, arguments, Timeout, requiresElevation: elevated, cancellationToken: ct).ConfigureAwait(false);
        return result.IsSuccess ? result.StandardOutput : null;
    }
}
