/*
 * Shows the result of an earlier version check (current and new version, changelog, package size)
 * and lets the user start or cancel the update. Clicking install creates a fresh cancellation
 * source in _cts, switches the window to its progress state and awaits the coordinator's
 * download-and-apply call, feeding its progress reports into the bar and labels. The cancel button
 * cancels that source while a download runs and otherwise closes the window. Closing sets
 * _isClosed and cancels the source, and each UI update that follows an await checks that flag
 * first, so nothing writes to a closed window.
 */
using System;
using System.Threading;
using System.Windows;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Updates;

namespace JaldeZo.Ui;

/// <summary>
/// Ventana modal de actualización de la interfaz gráfica.
/// Toda la comprobación de versión, descarga, sustitución del ejecutable
/// y reinicio corresponde al <see cref="UpdateFlowCoordinator"/>.
/// </summary>
public partial class UpdateModalWindow : Window
{
    private readonly UpdateFlowCoordinator _coordinator;
    private readonly IUserDialogs _dialogs;
    /// <summary>
    /// Swapped out through Interlocked.Exchange in CancelAndDisposeCts, so only one caller takes
    /// and disposes a given source.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True from the install click until the handler's finally block; it decides whether the cancel
    /// button cancels or closes, and it blocks a second concurrent install.
    /// </summary>
    private bool _isDownloading;
    /// <summary>
    /// Set once in OnClosed and never cleared; it is checked after the await, in the progress
    /// callback and in the error paths.
    /// </summary>
    private bool _isClosed;

    /// <param name="coordinator">Flujo de actualización propiedad de la raíz de composición.</param>
    /// <param name="updateInfo">Resultado previo de la comprobación de versión.</param>
    /// <param name="dialogs">Diálogos inyectables; en producción, la implementación WPF.</param>
    public UpdateModalWindow(
        UpdateFlowCoordinator coordinator,
        UpdateCheckResult updateInfo,
        IUserDialogs? dialogs = null)
    {
        InitializeComponent();
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _dialogs = dialogs ?? new WpfUserDialogs();

        // This check runs after the coordinator check, so a null coordinator is the one reported
        // when both are null.
        ArgumentNullException.ThrowIfNull(updateInfo);

        TxtCurrentVersionBadge.Text = "v" + updateInfo.CurrentVersion;
        TxtNewVersionBadge.Text = "v" + updateInfo.LatestVersion;
        TxtChangelog.Text = updateInfo.Changelog;

        // Bytes are shown as mebibytes with one decimal: 15728640 bytes gives 15.0 MB. A size of
        // zero or less shows the portable-package label instead.
        TxtPayloadSize.Text = updateInfo.FileSizeBytes > 0
            ? $"{updateInfo.FileSizeBytes / (1024.0 * 1024.0):F1} MB"
            : "Paquete Portable";
    }

    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        CancelAndDisposeCts();
        base.OnClosed(e);
    }

    private void CancelAndDisposeCts()
    {
        // Swapping in null first means a concurrent or later caller gets null and returns, so this
        // method never cancels or disposes the same source twice.
        var old = Interlocked.Exchange(ref _cts, null);
        if (old is null)
        {
            return;
        }

        // Cancel can throw ObjectDisposedException on an already disposed source; the finally
        // block still disposes the detached instance.
        try
        {
            old.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            old.Dispose();
        }
    }

    /// <summary>
    /// The handler is async void, so every exception is caught inside it because there is no caller
    /// to observe one.
    /// </summary>
    private async void BtnInstallNow_Click(object sender, RoutedEventArgs e)
    {
        if (_isDownloading || _isClosed)
        {
            return;
        }

        // Discards any leftover source before the one for this run is created and stored.
        CancelAndDisposeCts();
        var cts = new CancellationTokenSource();
        _cts = cts;

        _isDownloading = true;
        BtnInstallNow.IsEnabled = false;
        BtnCancel.Content = "Cancelar";
        ProgressContainer.Visibility = System.Windows.Visibility.Visible;

        var appliedSuccessfully = false;

        try
        {
            // Progress<T> captures the UI synchronization context when it is created here, so the
            // callback runs on the UI thread. Reports can still arrive after the window closes,
            // hence the _isClosed check.
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                if (_isClosed)
                {
                    return;
                }

                PbDownloadProgress.Value = p.Percentage;
                TxtProgressPercent.Text = $"{p.Percentage:F1}%";
                TxtProgressStatus.Text = p.StatusText;
            });

            TxtProgressStatus.Text = "Conectando al servidor y descargando actualización...";
            var outcome = await _coordinator.DownloadAndApplyAsync(progress, cts.Token);
            // The window may have closed during the await; in that case no control is touched.
            if (_isClosed)
            {
                return;
            }

            // Statuses other than Applied and Cancelled change no text here and end up in the
            // reset done by finally.
            switch (outcome.Status)
            {
                case UpdateInstallStatus.Applied:
                    // Marks success so that finally leaves the window in its busy state instead of
                    // re-enabling install.
                    appliedSuccessfully = true;
                    TxtProgressStatus.Text = "Actualización aplicada. Reiniciando...";
                    break;

                case UpdateInstallStatus.Cancelled:
                    TxtProgressStatus.Text = outcome.Message;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the token is cancelled, either by the cancel button or by OnClosed.
            if (!_isClosed)
            {
                TxtProgressStatus.Text = "Descarga cancelada.";
            }
        }
        catch (Exception ex)
        {
            // The error is logged before the closed check, so it is recorded even when the window
            // is already gone.
            System.Diagnostics.Trace.TraceError("UpdateModalWindow: error durante la actualización: {0}", ex);

            if (!_isClosed)
            {
                // A failure while showing the dialog is only logged, so it cannot escape the async
                // void handler.
                try
                {
                    _dialogs.Error("Error de Actualización", "Ocurrió un error inesperado durante la actualización:\n\n" + ex.Message);
                }
                catch (Exception dialogException)
                {
                    System.Diagnostics.Trace.TraceError("UpdateModalWindow: error al mostrar diálogo de error: {0}", dialogException);
                }
            }
        }
        finally
        {
            // Disposes this run's source; if OnClosed already took it, the exchange yields null
            // and nothing happens.
            CancelAndDisposeCts();

            // After a failure or cancellation with the window still open, the buttons and progress
            // panel return to idle. After success or a close, only the flag is cleared.
            if (!appliedSuccessfully && !_isClosed)
            {
                ResetUi();
            }
            else
            {
                _isDownloading = false;
            }
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isDownloading)
        {
            try
            {
                // The null-conditional call and the catch cover a source that finally or OnClosed
                // has already cleared or disposed.
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        else
        {
            Close();
        }
    }

    private void ResetUi()
    {
        // The flag is cleared even when the window has closed; only the control updates are
        // skipped.
        _isDownloading = false;
        if (_isClosed)
        {
            return;
        }

        BtnInstallNow.IsEnabled = true;
        BtnCancel.Content = "Cerrar";
        ProgressContainer.Visibility = System.Windows.Visibility.Collapsed;
    }
}
