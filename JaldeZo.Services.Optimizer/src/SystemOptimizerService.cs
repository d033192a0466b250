using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Aplica perfiles de optimización (servicios, registro, tareas, energía y red) registrando antes
/// el estado previo con <see cref="ProfileChangeRecorder"/>, y revierte el último perfil aplicado.
/// </summary>
public sealed class SystemOptimizerService : ISystemOptimizerService
{
    private const string TcpipInterfaces = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(30);

    private readonly IServiceAuditor _auditor;
    private readonly IProfileFactory _profiles;
    private readonly IRegistryAccessor _registry;
    private readonly IProcessRunner _runner;
    private readonly IPowerPlanService? _power;
    private readonly IRollbackJournal? _journal;
    private ProfileChangeRecorder? _lastRecorder;
    private (Guid Scheme, int MinState, int MaxState)? _previousPower;

    public SystemOptimizerService(
        IServiceAuditor auditor,
        IProfileFactory profiles,
        IRegistryAccessor registry,
        IProcessRunner runner,
        IPowerPlanService? power = null,
        IRollbackJournal? journal = null)
    {
        _auditor = auditor ?? throw new ArgumentNullException(nameof(auditor));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _power = power;
        _journal = journal;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<WindowsServiceInfo>> AuditServicesAsync(CancellationToken cancellationToken = default) =>
        _auditor.AuditServicesAsync(cancellationToken);

    /// <inheritdoc />
    public OptimizationProfile GetProfile(ProfileType profileType) => _profiles.CreateProfile(profileType);

    /// <inheritdoc />
    public IReadOnlyList<OptimizationProfile> GetAllProfiles() => _profiles.CreateAllProfiles();

    /// <inheritdoc />
    public async Task<ProfileApplicationResult> ApplyProfileAsync(OptimizationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var recorder = new ProfileChangeRecorder(_registry, _journal);
        _lastRecorder = recorder;
        var warnings = new List<string>();
        try
        {
            int services = await ApplyServicesAsync(profile.ServiceActions, recorder, warnings, cancellationToken).ConfigureAwait(false);
            int registry = 0;
            foreach (var (path, text) in profile.RegistryTweaks)
            {
                registry += await SetRecordedAsync(recorder, path, text, warnings, cancellationToken).ConfigureAwait(false);
            }

            int tasks = 0;
            foreach (var task in profile.ScheduledTasksToDisable)
            {
                tasks += await RunAsync("schtasks.exe", $"/Change /TN \"{task}\" /DISABLE", $"No se pudo desactivar la tarea {task}.", warnings, cancellationToken).ConfigureAwait(false);
            }

            bool power = await ApplyPowerAsync(profile.PowerPlan, warnings, cancellationToken).ConfigureAwait(false);
            bool network = await ApplyNetworkAsync(profile.NetworkTweaks, recorder, warnings, cancellationToken).ConfigureAwait(false);
            return new ProfileApplicationResult
            {
                AppliedProfile = profile.Type, Success = true,
                ServicesModified = services, RegistryKeysModified = registry, ScheduledTasksModified = tasks,
                PowerPlanApplied = power, NetworkTweaksApplied = network, Warnings = warnings,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ProfileApplicationResult { AppliedProfile = profile.Type, Success = false, Warnings = warnings, ErrorMessage = ex.Message };
        }
    }

    /// <inheritdoc />
    public async Task<bool> RevertLastProfileAsync(CancellationToken cancellationToken = default)
    {
        // With a journal the recorder reverts by origin, so a profile from an earlier session is covered too.
        var recorder = _lastRecorder ?? (_journal is null ? null : new ProfileChangeRecorder(_registry, _journal));
        if (recorder is null)
        {
            return false;
        }

        var failures = await recorder.RevertAsync(_runner, cancellationToken).ConfigureAwait(false);
        bool powerRestored = true;
        if (_previousPower is { } previous && _power is not null)
        {
            powerRestored = await _power.SetActiveSchemeAsync(previous.Scheme, cancellationToken).ConfigureAwait(false)
                && await _power.SetProcessorStateCapsAsync(previous.MinState, previous.MaxState, cancellationToken).ConfigureAwait(false);
        }

        _lastRecorder = null;
        _previousPower = null;
        return failures.Count == 0 && powerRestored;
    }

    private async Task<int> ApplyServicesAsync(IReadOnlyList<ServiceAction> actions, ProfileChangeRecorder recorder, List<string> warnings, CancellationToken ct)
    {
        int modified = 0;
        foreach (var action in actions.Where(a => a.Action != ServiceActionType.NoChange))
        {
            if (DebloatGuards.IsProtectedService(action.ServiceName))
            {
                warnings.Add(DebloatGuards.ProtectedServiceMessage(action.ServiceName));
                continue;
            }

            string name = DebloatGuards.RequireServiceName(action.ServiceName);
            string? startType = action.Action switch
            {
                ServiceActionType.Disable => "disabled",
                ServiceActionType.SetManual => "demand",
                ServiceActionType.Enable => "auto",
                _ => null,
            };
            if (startType is null)
            {
                string verb = action.Action == ServiceActionType.Stop ? "stop" : "start";
                modified += await RunAsync("sc.exe", $"{verb} \"{name}\"", $"No se pudo ejecutar '{verb}' en {name}.", warnings, ct).ConfigureAwait(false);
                continue;
            }

            if (!await recorder.RecordServiceAsync(name, startType, ct).ConfigureAwait(false))
            {
                warnings.Add($"El servicio {name} no existe en este equipo.");
                continue;
            }

            modified += await RunAsync("sc.exe", $"config \"{name}\" start= {startType}", $"No se pudo cambiar el inicio de {name}.", warnings, ct).ConfigureAwait(false);
        }

        return modified;
    }

    private async Task<int> SetRecordedAsync(ProfileChangeRecorder recorder, string path, string text, List<string> warnings, CancellationToken ct)
    {
        int split = path.LastIndexOf('\\');
        if (split <= 0)
        {
            warnings.Add($"Ruta de registro no válida: {path}");
            return 0;
        }

        string key = path[..split];
        string name = path[(split + 1)..];
        var (value, kind) = ProfileRegistryValue.Parse(text);
        await recorder.RecordRegistryAsync(key, name, value, ct).ConfigureAwait(false);
        _registry.SetValue(key, name, value, kind);
        return 1;
    }

    private async Task<bool> ApplyPowerAsync(PowerPlanSettings? plan, List<string> warnings, CancellationToken ct)
    {
        if (plan is null || _power is null)
        {
            return false;
        }

        var current = await _power.GetCurrentProfileAsync(ct).ConfigureAwait(false);
        // The current profile already carries the processor caps it read.
        if (current.IsDetected && Guid.TryParse(current.SchemeGuid, out var scheme))
        {
            _previousPower = (scheme, current.MinProcessorState, current.MaxProcessorState);
        }

        bool ok = Guid.TryParse(plan.PlanGuid, out var target)
            && (target == PowerSchemes.Ultimate
                ? await _power.ApplyProfileAsync(PowerProfileType.GamerUltimate, ct).ConfigureAwait(false)
                : await _power.SetActiveSchemeAsync(target, ct).ConfigureAwait(false));
        if (ok && (plan.MinProcessorState.HasValue || plan.MaxProcessorState.HasValue))
        {
            ok = await _power.SetProcessorStateCapsAsync(plan.MinProcessorState ?? 5, plan.MaxProcessorState ?? 100, ct).ConfigureAwait(false);
        }

        if (!ok)
        {
            warnings.Add($"No se pudo aplicar el plan de energía {plan.PlanName}.");
        }

        return ok;
    }

    /// <summary>Nagle por interfaz (TcpNoDelay y TcpAckFrequency, registrados) y vaciado de la caché DNS.</summary>
    private async Task<bool> ApplyNetworkAsync(NetworkTweaks? tweaks, ProfileChangeRecorder recorder, List<string> warnings, CancellationToken ct)
    {
        if (tweaks is null)
        {
            return false;
        }

        int changed = 0;
        if (tweaks.DisableNaglesAlgorithm && _registry.KeyExists(TcpipInterfaces))
        {
            foreach (var iface in _registry.GetSubKeyNames(TcpipInterfaces))
            {
                string key = $@"{TcpipInterfaces}\{iface}";
                changed += await SetRecordedAsync(recorder, key + @"\TcpNoDelay", "1", warnings, ct).ConfigureAwait(false);
                changed += await SetRecordedAsync(recorder, key + @"\TcpAckFrequency", (tweaks.TcpAckFrequency ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture), warnings, ct).ConfigureAwait(false);
            }
        }

        if (tweaks.FlushDnsOnApply)
        {
            changed += await RunAsync("ipconfig.exe", "/flushdns", "No se pudo vaciar la caché DNS.", warnings, ct).ConfigureAwait(false);
        }

        return changed > 0;
    }

    /// <summary>1 si la herramienta terminó bien; si no, añade el aviso y devuelve 0.</summary>
    private async Task<int> RunAsync(string tool, string arguments, string failure, List<string> warnings, CancellationToken ct)
    {
        var result = await _runner.RunAsync(tool, arguments, ToolTimeout, requiresElevation: true, cancellationToken: ct).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            return 1;
        }

        warnings.Add(failure);
        return 0;
    }
}
