using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.Uninstall;

/// <summary>
/// Desinstalación quirúrgica en dos pasadas: primero el punto de restauración y el desinstalador oficial
/// (que devuelven el plan de residuos), luego la revisión en la ventana de purga y, con lo que la persona
/// marque, una pasada solo de purga sin comando oficial.
/// </summary>
public sealed class UninstallPurgeCoordinator : IUninstallPurgeRunner
{
    private readonly IPurgeCapableUninstaller _uninstaller;
    private readonly IPurgeSelectionPrompt _prompt;
    private readonly IUiDispatcher _ui;

    public UninstallPurgeCoordinator(IPurgeCapableUninstaller uninstaller, IPurgeSelectionPrompt prompt, IUiDispatcher ui)
    {
        _uninstaller = uninstaller ?? throw new ArgumentNullException(nameof(uninstaller));
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
    }

    /// <inheritdoc />
    public async Task<UninstallPurgeOutcome> RunAsync(InstalledApplication app, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(app);
        string quarantineRoot = DeepUninstallerService.DefaultQuarantineRoot;
        var options = new DeepUninstallOptions { Progress = progress, QuarantineRoot = quarantineRoot };

        progress?.Report($"Desinstalando {app.DisplayName}…");
        DeepUninstallReport first = await _uninstaller.UninstallAsync(app, new ResidualSelection(), options, ct).ConfigureAwait(false);
        if (!first.Result.Success)
            return new(UninstallPurgeStatus.UninstallFailed, $"No se pudo desinstalar {app.DisplayName}: {first.Result.ErrorMessage}");

        PurgePlan? plan = first.Plan;
        if (plan is null || plan.Files.Count + plan.Directories.Count + plan.RegistryKeys.Count + plan.ScheduledTasks.Count + plan.Services.Count == 0)
            return new(UninstallPurgeStatus.NoLeftoversFound, $"{app.DisplayName} se desinstaló y no dejó residuos.");

        ResidualSelection? selection = null;
        await _ui.InvokeAsync(() => selection = _prompt.Prompt(plan, quarantineRoot), ct).ConfigureAwait(false);
        if (selection is null || selection.IsEmpty)
            return new(UninstallPurgeStatus.SelectionCancelled, $"{app.DisplayName} se desinstaló; los residuos se dejaron sin tocar.");

        progress?.Report("Enviando residuos a cuarentena…");
        // Sin comando oficial, el servicio salta la fase oficial y solo purga; el punto de restauración ya se creó.
        InstalledApplication purgeOnly = app with { UninstallString = null, QuietUninstallString = null };
        DeepUninstallReport purge = await _uninstaller.UninstallAsync(
            purgeOnly, selection, options with { AllowWithoutRestorePoint = true }, ct).ConfigureAwait(false);

        return purge.Result.Success
            ? new(UninstallPurgeStatus.LeftoversCleaned, $"{app.DisplayName} se desinstaló y sus residuos están en cuarentena.")
            : new(UninstallPurgeStatus.PurgeFailed, $"La purga de residuos de {app.DisplayName} falló: {purge.Result.ErrorMessage}");
    }
}
