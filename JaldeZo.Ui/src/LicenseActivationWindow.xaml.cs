/*
 * Drives a window that shows this machine's hardware fingerprint and any stored license, lets the
 * user copy the fingerprint, open a purchase page and import a license file into the key box, and
 * activates the key through IAppLicenseService. The Loaded handler reads the fingerprint and
 * current license. The activate handler sends the trimmed key and passes the outcome to
 * HandleActivationResult, which updates the status area, shows a confirmation and closes the
 * window. The _isClosed flag, set in OnClosed, is checked after every await and after each
 * blocking step, so no control is updated once the window has closed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using JaldeZo.Ui.Controls;
using JaldeZo.Ui.Licensing;
using Microsoft.Win32;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Licensing;
using JaldeZo.Core.Models;
using JaldeZo.Infrastructure;

namespace JaldeZo.Ui;

public partial class LicenseActivationWindow : Window
{
    // Cota defensiva al leer un archivo de licencia: el token aceptado por el servicio es
    // cuestión de cientos de bytes; un cap de 32KB evita leer documentos gigantes por usuario input.
    private const long MaxLicenseFileBytes = 32 * 1024;

    // Tokens de estado leídos directamente del tema: Status.{Ok,Info,Caution,Danger}.Text.
    private static Brush OkBrush => ThemeBrush.Get("Status.Ok.Text");
    private static Brush InfoBrush => ThemeBrush.Get("Status.Info.Text");
    private static Brush CautionBrush => ThemeBrush.Get("Status.Caution.Text");
    private static Brush DangerBrush => ThemeBrush.Get("Status.Danger.Text");

    private readonly IAppLicenseService _licenseService;
    private readonly IUserDialogs? _dialogs;
    /// <summary>
    /// Set once in OnClosed and never reset. The async handlers resume after their awaits and use
    /// it to drop results that arrive too late.
    /// </summary>
    private bool _isClosed;

    public LicenseActivationWindow(IAppLicenseService licenseService, IUserDialogs? dialogs = null)
    {
        InitializeComponent();

        // Fits the size declared in XAML to the primary screen's work area, and passes MinWidth
        // and MinHeight along too, before the window is shown.
        var fittedSize = WindowSizing.FitToWorkArea(
            Width, Height, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height,
            MinWidth, MinHeight);
        Width = fittedSize.Width;
        Height = fittedSize.Height;

        TxtOfferPrice.Text = "10 USD (≈ 40.000 COP)";
        TxtOfferTerms.Text = "Compra tu licencia indicando la huella de este equipo; recibirás una licencia firmada (texto o archivo .wdflic) vinculada a tu equipo. Pagas una vez y usas JaldeZo 1.x para siempre, con todas las actualizaciones de la 1.x. Una versión mayor futura podría ser de pago, con descuento para quienes ya compraron.";

        // A null service throws. Dialogs may be null, and then the success confirmation falls back
        // to a plain MessageBox.
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _dialogs = dialogs;

        // The lookups wait for Loaded. The handler is async void, so its own catch is the only
        // place its exceptions are handled.
        Loaded += LicenseActivationWindow_Loaded;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before base.OnClosed, so subscribers to Closed already see the window as closed.
        _isClosed = true;
        base.OnClosed(e);
    }

    private async void LicenseActivationWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty or whitespace fingerprint is shown as unavailable by ShowFingerprint.
            var fingerprint = _licenseService.GetHardwareFingerprint();
            if (_isClosed)
            {
                return;
            }
            ShowFingerprint(fingerprint);

            var current = await _licenseService.GetCurrentLicenseAsync();
            if (_isClosed)
            {
                return;
            }

            // If the license is inactive and Failure is null or None, no license is stored, and
            // the status area is left empty on purpose.
            if (current.IsActive)
            {
                ShowActiveLicense(current);
            }
            else if (current.Failure is { } failure && failure != LicenseFailure.None)
            {
                ShowMessage("Hay una licencia guardada pero no es válida: " + LicenseMessages.For(failure, fingerprint), CautionBrush);
            }
        }
        catch (Exception ex)
        {
            if (!_isClosed)
            {
                // Failures from either lookup land here, including the fingerprint read, and only
                // the exception text is shown.
                ShowMessage("Error al consultar estado: " + ex.Message, DangerBrush);
            }
        }
    }

    private void ShowFingerprint(string fingerprint)
    {
        var available = !string.IsNullOrWhiteSpace(fingerprint);
        TxtHwId.Text = available ? fingerprint : "No disponible (no se pudo leer el identificador de este equipo)";
        // GetFingerprintForPurchase reads this enabled state later to tell a real fingerprint from
        // the unavailable notice in the same text box.
        BtnCopyHwId.IsEnabled = available;
    }

    private void ShowActiveLicense(AppLicenseInfo info)
    {
        TxtCurrentTierBadge.Text = "ESTADO: " + info.DisplayStatus.ToUpperInvariant();
        TxtCurrentTierBadge.Foreground = OkBrush;
        TxtPricePill.Text = "Licencia Activa";
        TxtPricePill.Foreground = OkBrush;
        TxtLicenseDetails.Text = DescribeLicense(info);
        TxtLicenseDetails.Visibility = Visibility.Visible;
        // A null key shows as empty. Clicking Activate with an empty box then gives the
        // missing-license message.
        TxtLicenseKey.Text = info.LicenseKey ?? string.Empty;
        ShowMessage("Tu equipo cuenta con una licencia válida. Todas las funciones avanzadas están activas.", OkBrush);
    }

    private static string DescribeLicense(AppLicenseInfo info)
    {
        // The expiry is converted to local time before it is formatted, so an instant near
        // midnight UTC can show a different calendar day than it would in UTC.
        var expiry = info.ExpiresAt.HasValue
            ? "vence el " + info.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
            : "sin vencimiento";
        var customer = string.IsNullOrWhiteSpace(info.Customer) ? string.Empty : " • Cliente: " + info.Customer;
        var hardware = info.HardwareId is null ? "no vinculada a un equipo" : "vinculada a este equipo";
        // With no expiry, a null HardwareId and a blank Customer, the result is "Licencia {Tier} •
        // sin vencimiento • no vinculada a un equipo" with no customer suffix.
        return $"Licencia {info.Tier} • {expiry} • {hardware}{customer}";
    }

    private void ShowMessage(string text, Brush brush)
    {
        TxtActivationMessage.Text = text;
        TxtActivationMessage.Foreground = brush;
    }

    private void BtnOpenLanding_Click(object sender, RoutedEventArgs e)
    {
        // La huella viaja opcionalmente en la URL de compra.
        // Si no está disponible, se solicita manualmente en el WhatsApp.
        try
        {
            var fingerprint = GetFingerprintForPurchase();
            // When no fingerprint was read, null is passed, and the purchase URL is built without
            // it.
            var url = LicenseOffer.BuildPurchaseUrl(fingerprint);
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only launch failures of these two types are caught. The fallback box tells the user
            // to ask for a license through a messaging contact instead.
            System.Windows.MessageBox.Show("Escribe por WhatsApp al +57 300 555 0100 para adquirir tu licencia PRO.", "Comprar JaldeZo PRO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private string? GetFingerprintForPurchase()
    {
        if (!BtnCopyHwId.IsEnabled)
        {
            // Huella no disponible
            return null;
        }
        // Returns the text exactly as shown, which is the fingerprint that ShowFingerprint placed
        // there.
        return TxtHwId.Text;
    }

    private void BtnCopyHwId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This handler can only run while the button is enabled, so the box holds a real
            // fingerprint. Another process holding the clipboard causes these exceptions, which
            // become a red note beside the button; any other exception propagates.
            System.Windows.Clipboard.SetText(TxtHwId.Text);
            TxtCopyFeedback.Text = "Huella copiada al portapapeles.";
            TxtCopyFeedback.Foreground = OkBrush;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            TxtCopyFeedback.Text = $"No se pudo copiar (portapapeles ocupado): {ex.Message}";
            TxtCopyFeedback.Foreground = DangerBrush;
        }
    }

    private void BtnImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar licencia JaldeZo",
            Filter = "Licencia JaldeZo (*.wdflic)|*.wdflic|Archivos de texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var info = new System.IO.FileInfo(dialog.FileName);
            // The size comes from file metadata, so an oversized file is rejected without being
            // read. The limit is 32768 bytes.
            if (info.Length > MaxLicenseFileBytes)
            {
                ShowMessage("El archivo es demasiado grande para ser una licencia.", DangerBrush);
                return;
            }

            var content = System.IO.File.ReadAllText(dialog.FileName);
            // Import only fills the key box with the normalized content. Nothing is validated
            // until Activate is pressed.
            TxtLicenseKey.Text = LicenseTokenCodec.Normalize(content);
            ShowMessage("Licencia importada. Pulsa «Activar» para validarla.", InfoBrush);
        }
        catch (Exception ex)
        {
            // Any failure to read or normalize the file is logged through Trace and also shown in
            // the status area.
            Trace.TraceWarning($"LicenseActivationWindow: error al importar archivo de licencia: {ex}");
            ShowMessage("No se pudo leer el archivo: " + ex.Message, DangerBrush);
        }
    }

    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Records whether this call disabled the button, so finally only re-enables what it turned
        // off. The early returns for a closed window or an empty key leave the button alone.
        var startedActivation = false;
        try
        {
            if (_isClosed)
            {
                return;
            }

            // The text is trimmed first, so input that is only whitespace counts as empty.
            var key = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowMessage("Pega tu licencia (empieza por WDF2.) o impórtala desde un archivo .wdflic.", DangerBrush);
                return;
            }

            ShowMessage("Verificando firma y vinculación de hardware...", InfoBrush);
            BtnActivate.IsEnabled = false;
            startedActivation = true;

            // The button stays disabled while the service verifies, which blocks a second
            // activation from overlapping this one.
            var result = await _licenseService.ActivateLicenseAsync(key);
            if (_isClosed)
            {
                return;
            }

            HandleActivationResult(result);
        }
        catch (OperationCanceledException)
        {
            if (!_isClosed)
            {
                // A cancellation is shown as a caution, not an error, and is not logged.
                ShowMessage("Activación cancelada.", CautionBrush);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"LicenseActivationWindow: error inesperado al activar licencia: {ex}");
            if (!_isClosed)
            {
                ShowMessage("Error al activar: " + ex.Message, DangerBrush);
            }
        }
        finally
        {
            // Re-habilitar siempre: el await cedió el control y la ventana pudo cerrarse mientras
            // ActivateLicenseAsync aún verificaba; al volver hay que restaurar el botón.
            if (startedActivation && !_isClosed)
            {
                BtnActivate.IsEnabled = true;
            }
        }
    }

    private void HandleActivationResult(LicenseActivationResult result)
    {
        if (_isClosed)
        {
            return;
        }

        // On failure the service's message is shown and the window stays open, so the user can
        // correct the key and try again.
        if (!result.Success)
        {
            ShowMessage(result.Message, DangerBrush);
            return;
        }

        ShowActiveLicense(result.License);
        if (_isClosed)
        {
            return;
        }

        if (_dialogs is not null)
        {
            // The confirmation blocks until it is dismissed, and the user may close the window
            // meanwhile, hence the check after it.
            _dialogs.Info("Activación exitosa", result.Message);
        }
        else
        {
            System.Windows.MessageBox.Show(result.Message, "Activación exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        if (_isClosed)
        {
            return;
        }

        // Si somos realmente modales, cerramos con éxito.
        if (ComponentDispatcher.IsThreadModal)
        {
            try
            {
                // DialogResult can only be set when the window was opened with ShowDialog. Setting
                // it also closes the window, which sets _isClosed, so the Close call below is
                // skipped. If another modal window made the thread modal instead, the exception is
                // swallowed.
                DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                // La ventana no se mostró como diálogo; Close() lo maneja.
            }
        }

        if (!_isClosed)
        {
            // Reached when the window was shown without ShowDialog, or when setting DialogResult
            // was refused.
            Close();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
