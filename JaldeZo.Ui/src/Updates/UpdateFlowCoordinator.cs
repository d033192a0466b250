/*
 * Checks for an application update through the injected service, turns its answer into a typed
 * outcome with a user-facing message, and later downloads and applies the update that check found.
 * CheckAsync stores the result in _lastCheck only when an update is available, and
 * DownloadAndApplyAsync reads that field, so an install needs a prior check that reported an
 * update; otherwise it warns and returns Failed. Cancellation while checking reaches the caller,
 * but during installation it becomes a Cancelled outcome. The host closes the application only
 * after the service reports a successful apply.
 */
using System.Threading;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Updates;

/// <summary>Resultado de comprobar actualizaciones.</summary>
public sealed record UpdateCheckOutcome(
    UpdateCheckStatus Status,
    string Message,
    UpdateCheckResult? Result);

/// <summary>Resultado de instalar una actualización.</summary>
public sealed record UpdateInstallOutcome(UpdateInstallStatus Status, string Message);

/// <summary>
/// Coordina el flujo de actualización fuera de la ventana: devuelve resultados
/// tipados y delega el cierre en IApplicationHost.
/// </summary>
public sealed class UpdateFlowCoordinator
{
    /// <summary>
    /// Used by both the reported-error path and the unexpected-exception path, so callers see the
    /// same text either way.
    /// </summary>
    public const string CouldNotCheckMessage = "No se pudo comprobar si hay actualizaciones.";

    private readonly IAutoUpdateService _service;
    private readonly IApplicationHost _host;
    private readonly IUserDialogs _dialogs;
    private readonly IAppLogger _logger;

    /// <summary>
    /// Set only by a check that found an update; null means there is nothing to install.
    /// </summary>
    private UpdateCheckResult? _lastCheck;

    public UpdateFlowCoordinator(
        IAutoUpdateService service,
        IApplicationHost host,
        IUserDialogs dialogs,
        IAppLogger logger)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<UpdateCheckOutcome> CheckAsync(CancellationToken ct = default)
    {
        // Cleared first so a failed, up-to-date or throwing check never leaves an older result for
        // DownloadAndApplyAsync to use.
        _lastCheck = null;

        try
        {
            var check = await _service.CheckForUpdatesAsync(ct: ct);

            if (check.HasError)
            {
                _logger.Warn("Comprobación de actualizaciones fallida: " + check.ErrorMessage);
                return new UpdateCheckOutcome(UpdateCheckStatus.CouldNotCheck, CouldNotCheckMessage, null);
            }

            // An up-to-date result is still returned to the caller but is not stored, so a later
            // install attempt is refused.
            if (!check.IsUpdateAvailable)
            {
                return new UpdateCheckOutcome(
                    UpdateCheckStatus.UpToDate,
                    "Ya tienes la versión más reciente (v" + check.CurrentVersion + ").",
                    check);
            }

            _lastCheck = check;
            return new UpdateCheckOutcome(
                UpdateCheckStatus.UpdateAvailable,
                "Nueva versión disponible: v" + check.LatestVersion + ".",
                check);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not report a cancellation as CouldNotCheck.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error("Error inesperado al comprobar actualizaciones.", ex);
            return new UpdateCheckOutcome(UpdateCheckStatus.CouldNotCheck, CouldNotCheckMessage, null);
        }
    }

    public async Task<UpdateInstallOutcome> DownloadAndApplyAsync(
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken ct = default)
    {
        // Copied to a local so download and apply both use the same check even if _lastCheck is
        // cleared meanwhile.
        var check = _lastCheck;
        if (check is null)
        {
            _dialogs.Warning("Actualización", "Primero debes comprobar si hay actualizaciones.");
            return new UpdateInstallOutcome(UpdateInstallStatus.Failed, "Primero debes comprobar si hay actualizaciones.");
        }

        try
        {
            // Un único try para la descarga y la aplicación.
            var file = await _service.DownloadUpdatePayloadAsync(check.DownloadUrl, progress, ct);
            // Applies the downloaded payload to the running executable's path, as given by the
            // host.
            var applied = await _service.ApplyUpdateAsync(file, _host.CurrentExecutablePath, ct);

            // Apply devuelve un bool: solo se cierra la aplicación si la actualización se aplicó.
            return applied ? CloseApp() : ReportApplyFailure();
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation of either the download or the apply step; unlike the failure
            // paths, no dialog is shown and nothing is logged.
            return new UpdateInstallOutcome(UpdateInstallStatus.Cancelled, "Descarga cancelada por el usuario.");
        }
        catch (Exception ex)
        {
            _logger.Error("Error al descargar o aplicar la actualización.", ex);
            // The exception text goes into both the error dialog and the returned outcome.
            var message = "No se pudo instalar la actualización: " + ex.Message;
            _dialogs.Error("Error de Actualización",
                message + "\n\nPuedes descargarla manualmente desde la web oficial.");
            return new UpdateInstallOutcome(UpdateInstallStatus.Failed, message);
        }
    }

    private UpdateInstallOutcome CloseApp()
    {
        _logger.Info("Actualización aplicada; cerrando la aplicación.");
        // Shutdown is requested before the Applied outcome is built and returned to the caller.
        _host.Shutdown();
        return new UpdateInstallOutcome(UpdateInstallStatus.Applied, "Actualización aplicada. La aplicación se reiniciará.");
    }

    private UpdateInstallOutcome ReportApplyFailure()
    {
        // Falls back to a fixed text when the service's LastError is null, empty or whitespace.
        var detail = string.IsNullOrWhiteSpace(_service.LastError) ? "Motivo desconocido." : _service.LastError!;
        _logger.Warn("ApplyUpdateAsync devolvió false: " + detail);
        _dialogs.Error("Error de Actualización", "No se pudo aplicar la actualización:\n\n" + detail);
        return new UpdateInstallOutcome(UpdateInstallStatus.Failed, detail);
    }
}
