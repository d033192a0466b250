using Microsoft.Win32;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Escribe el estado de servicios de Windows para el módulo de optimización de forma segura
/// frente a servicios críticos: deshabilitar rechaza (<see cref="InvalidOperationException"/>)
/// un servicio protegido por <see cref="DebloatGuards.IsProtectedService"/> antes de tocar
/// ni el Registro ni PowerShell.
/// </summary>
/// <remarks>
/// El núcleo del trabajo va por el Registro, directo y siempre disponible: deshabilitar el
/// arranque de un servicio es escribir su <c>Start</c> a 4; PowerShell además aplica el tipo
/// de inicio y detiene el proceso.
/// </remarks>
internal sealed class DebloatServiceController
{
    /// <summary>
    /// Tiempo máximo del script de PowerShell que pide parar el proceso tras cambiar el
    /// arranque. Si no termina bien, se deja nota: el cambio de arranque ya está aplicado en el
    /// registro y surtirá efecto tras reiniciar.
    /// </summary>
    private static readonly TimeSpan PowerShellTimeout = TimeSpan.FromSeconds(5);

    private readonly IRegistryAccessor _registry;
    private readonly IProcessRunner _processRunner;
    private readonly DebloatJournalRecorder? _recorder;

    public DebloatServiceController(IRegistryAccessor registry, IProcessRunner processRunner, DebloatJournalRecorder? recorder = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _recorder = recorder;
    }

    /// <summary>Deshabilita el servicio y, con PowerShell, detiene su proceso si sigue corriendo.</summary>
    public async Task DisableAndStopAsync(DebloatItemContext context, string serviceName, CancellationToken cancellationToken)
    {
        // Checked before any registry or journal access, so a protected service is never touched
        // or recorded.
        if (DebloatGuards.IsProtectedService(serviceName))
        {
            throw new InvalidOperationException(DebloatGuards.ProtectedServiceMessage(serviceName));
        }

        string keyPath = KeyFor(serviceName);
        // A missing service is a silent no-op, with no warning. KeyFor also throws here for an
        // invalid name.
        if (!_registry.KeyExists(keyPath))
        {
            return;
        }

        if (_recorder is not null)
        {
            // Recording precedes the Start write, so a crash between the two still leaves a
            // restorable entry.
            await _recorder.RecordServiceAsync(context, serviceName, cancellationToken);
        }

        // 4 is the registry's Disabled start type; it takes effect on reboot even if PowerShell
        // fails.
        _registry.SetValue(keyPath, "Start", 4);

        string quoted = PowerShellQuoting.QuoteLiteral(serviceName);
        // Stop-Service errors are silenced so an already stopped service is not reported as
        // failure; only Set-Service failures produce the warning.
        string script = $"$ErrorActionPreference = 'Stop'; Set-Service -Name {quoted} -StartupType Disabled; Stop-Service -Name {quoted} -Force -ErrorAction SilentlyContinue";
        await RunAsync(context, script, $"no se pudo deshabilitar/detener el servicio '{serviceName}' con PowerShell; el tipo de inicio se aplicó en el registro y surtirá efecto tras reiniciar", cancellationToken);
    }

    /// <summary>
    /// Restablece el inicio a Manual en el registro y con PowerShell.
    /// </summary>
    public async Task SetManualAsync(DebloatItemContext context, string serviceName, CancellationToken cancellationToken)
    {
        string keyPath = KeyFor(serviceName);
        if (!_registry.KeyExists(keyPath))
        {
            // Servicio inexistente: no hay nada que restablecer.
            return;
        }

        // 3 is Manual (demand start). No journal entry is recorded when restoring.
        _registry.SetValue(keyPath, "Start", 3);

        string script = $"$ErrorActionPreference = 'Stop'; Set-Service -Name {PowerShellQuoting.QuoteLiteral(serviceName)} -StartupType Manual";
        await RunAsync(context, script, $"no se pudo restablecer a Manual el servicio '{serviceName}' con PowerShell", cancellationToken);
    }

    public async Task SetAutomaticAsync(DebloatItemContext context, string serviceName, CancellationToken cancellationToken)
    {
        string keyPath = KeyFor(serviceName);
        if (!_registry.KeyExists(keyPath))
        {
            return;
        }

        // 2 is Automatic; any DelayedAutostart value is left as it was.
        _registry.SetValue(keyPath, "Start", 2);
        string quoted = PowerShellQuoting.QuoteLiteral(serviceName);
        string script = $"$ErrorActionPreference = 'Stop'; Set-Service -Name {quoted} -StartupType Automatic; Start-Service -Name {quoted} -ErrorAction SilentlyContinue";
        await RunAsync(context, script, $"no se pudo restablecer a Automático el servicio '{serviceName}' con PowerShell", cancellationToken);
    }

    private async Task RunAsync(DebloatItemContext context, string script, string warning, CancellationToken cancellationToken)
    {
        // A failed or timed-out script produces a warning, never an exception, so the registry
        // change stands.
        ProcessRunResult result = await _processRunner.RunPowerShellAsync(script, PowerShellTimeout, false, cancellationToken);
        if (!result.IsSuccess)
        {
            string detail = string.IsNullOrWhiteSpace(result.StandardError) ? string.Empty : $" ({result.StandardError.Trim()})";
            context.Warn(warning + detail);
        }
    }

    /// <summary>
    /// Every public entry point builds its path through here, so the name is always validated
    /// before use.
    /// </summary>
    private static string KeyFor(string serviceName) => $@"HKLM\SYSTEM\CurrentControlSet\Services\{DebloatGuards.RequireServiceName(serviceName)}";
}
