/*
 * Backs the drivers tab. It turns scan, purge, update check, update install and backup into
 * commands, each passed to RunExclusiveAsync with a log prefix; all but scan also pass a callback
 * that shows an error dialog. The actual driver work goes through IDriverManagerService. Packages
 * and HasLoaded are shared state: a scan fills them, a purge reuses or trims them, and an install
 * rescans afterwards. Purge and install check the Pro gate first and elevation second, and
 * StatusText reports each stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// ViewModel de la pestaña «Controladores y Drivers». Encapsula el escaneo, respaldo y
/// limpieza de paquetes de controladores del DriverStore mediante pnputil, así como la
/// verificación e instalación de actualizaciones de hardware en segundo plano.
///
/// TAREAS CON PRIVILEGIOS ELEVADOS:
/// • EnumDriversAsync: lectura — no requiere elevación.
/// • DeleteObsoleteDriversAsync (pnputil /delete-driver): requiere Administrador.
/// • CheckDriverUpdatesAsync: búsqueda de actualizaciones — no requiere elevación.
/// • InstallDriverUpdatesAsync: instala actualizaciones oficiales en segundo plano; requiere Administrador.
/// • BackupDriversAsync: exportación a carpeta destino — no requiere elevación.
/// </summary>
public sealed class DriversViewModel : ViewModelBase, ITabViewModel
{
    /// <summary>
    /// Converts byte totals to megabytes for display; for example, 52,428,800 bytes / 1,048,576
    /// gives "50.0" with the F1 format.
    /// </summary>
    private const double BytesPerMegabyte = 1024.0 * 1024.0;

    /// <summary>
    /// Protocolo ms-settings: de la página de Windows Update en Configuración.
    /// </summary>
    private const string WindowsUpdateUri = "ms-settings:windowsupdate";

    private readonly IDriverManagerService _drivers;
    private readonly IUserDialogs _dialogs;
    private readonly IProGate _pro;
    private readonly IProcessActions _actions;
    /// <summary>
    /// Optional: when no elevation service is supplied, EnsureElevated lets every privileged
    /// operation proceed.
    /// </summary>
    private readonly IElevationService? _elevation;

    /// <summary>
    /// Starts empty rather than null, so Sum, Count and Where on Packages work before the first
    /// scan.
    /// </summary>
    private IReadOnlyList<DriverPackageInfo> _packages = Array.Empty<DriverPackageInfo>();
    /// <summary>
    /// Set only by a completed scan. It decides whether a purge reuses the cached list or asks the
    /// service to identify obsolete packages.
    /// </summary>
    private bool _hasLoaded;

    /// <summary>
    /// The four required services throw on null, the logger goes to the base class, and a missing
    /// elevation service skips the elevation checks.
    /// </summary>
    public DriversViewModel(IDriverManagerService drivers, IUserDialogs dialogs, IProGate pro, IProcessActions actions, IAppLogger logger, IElevationService? elevation = null)
        : base(logger)
    {
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _elevation = elevation;

        StatusText = "Haz clic en «Escanear controladores» para revisar los paquetes instalados...";
        // This default points to a folder on the user's desktop; BackupAsync creates it on demand.
        BackupDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Respaldos_Drivers_JaldeZo");

        // These properties are computed from the licence state rather than stored, so bindings
        // only refresh when these change notifications are raised by hand.
        _pro.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(ShowProLock));
            OnPropertyChanged(nameof(PurgeButtonText));
            OnPropertyChanged(nameof(InstallButtonText));
        };

        // Scan passes no dialog callback, unlike the other four commands.
        ScanCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ScanAsync, "Error al auditar controladores:", ct));

        PurgeObsoleteCommand = CreateGuardedCommand(ct => RunExclusiveAsync(PurgeAsync, "Error al purgar controladores:", ct,
            e => ShowError("Error al purgar controladores: ", e)));

        CheckUpdatesCommand = CreateGuardedCommand(ct => RunExclusiveAsync(CheckUpdatesAsync, "Error al verificar actualizaciones:", ct,
            e => ShowError("Error al verificar actualizaciones: ", e)));

        InstallUpdatesCommand = CreateGuardedCommand(ct => RunExclusiveAsync(InstallWithProCheckAsync, "Error al instalar actualizaciones:", ct,
            e => ShowError("Error al instalar actualizaciones: ", e)));

        BackupCommand = CreateGuardedCommand(ct => RunExclusiveAsync(BackupAsync, "Error al respaldar controladores:", ct,
            e => ShowError("Error al respaldar controladores: ", e)));

        // This is a plain synchronous RelayCommand, not routed through RunExclusiveAsync;
        // OpenWindowsUpdate catches its own exceptions.
        OpenWindowsUpdateCommand = new RelayCommand(OpenWindowsUpdate);
    }

    /// <summary>Escanea y enumera los paquetes OEM instalados en el DriverStore.</summary>
    public IAsyncRelayCommand ScanCommand { get; }

    /// <summary>Purga los paquetes obsoletos. Requiere licencia PRO y elevación como Administrador.</summary>
    public IAsyncRelayCommand PurgeObsoleteCommand { get; }

    /// <summary>Verifica disponibilidad de actualizaciones de controladores mediante Windows Update y Winget.</summary>
    public IAsyncRelayCommand CheckUpdatesCommand { get; }

    /// <summary>Descarga e instala de forma desatendida las actualizaciones oficiales. Requiere licencia PRO y elevación.</summary>
    public IAsyncRelayCommand InstallUpdatesCommand { get; }

    /// <summary>Exporta una copia de seguridad completa de todos los controladores OEM.</summary>
    public IAsyncRelayCommand BackupCommand { get; }

    /// <summary>Abre la configuración de Windows Update.</summary>
    public IRelayCommand OpenWindowsUpdateCommand { get; }

    /// <summary>Directorio donde se exportarán las copias de seguridad (por defecto, en el escritorio del usuario).</summary>
    public string BackupDirectory { get; set; }

    /// <summary>
    /// Paquetes de controladores OEM enlistados.
    /// </summary>
    public IReadOnlyList<DriverPackageInfo> Packages
    {
        get => _packages;
        private set => SetProperty(ref _packages, value);
    }

    /// <summary>Indica si el DriverStore ya se escaneó al menos una vez.</summary>
    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    public bool IsPro => _pro.IsPro;
    public bool ShowProLock => !_pro.IsPro;

    public string PurgeButtonText => ProLabel.Format("Purgar controladores obsoletos", _pro.IsPro);
    public string InstallButtonText => ProLabel.Format("Instalar actualizaciones", _pro.IsPro);

    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        // HasLoaded becomes true only after a scan completes, so if the first scan throws, the
        // next activation tries again. The cancellation token is not passed on.
        if (!HasLoaded)
            // La primera activación lanza el escaneo inicial.
            return ScanCommand.ExecuteAsync(null);
        return Task.CompletedTask;
    }

    private void ShowError(string prefix, Exception ex) =>
        _dialogs.Error("Error", prefix + ex.Message);

    private bool EnsureElevated(string reason)
    {
        // Returns true when there is no elevation service or the process is already elevated.
        // Otherwise it returns false even when the user accepts the restart, so the caller always
        // aborts the current operation.
        if (_elevation != null && !_elevation.IsElevated)
        {
            StatusText = "Permisos insuficientes: esta operación requiere privilegios de Administrador.";
            if (_dialogs.Confirm("Elevación Requerida", reason + "\n\n¿Deseas reiniciar la aplicación como Administrador ahora?"))
                _elevation.RestartAsAdmin();
            return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // ACCIONES
    // ------------------------------------------------------------------

    private async Task ScanAsync(CancellationToken ct)
    {
        StatusText = "Auditando paquetes de controladores en DriverStore (pnputil)...";

        // HasLoaded is set only after enumeration returns, so an exception here leaves the tab in
        // its not-loaded state.
        IReadOnlyList<DriverPackageInfo> packages = await _drivers.EnumDriversAsync(ct);
        Packages = packages;
        HasLoaded = true;

        // For example, packages of 10, 20 and 30 MB add up to 62,914,560 bytes and are shown as
        // "60.0 MB".
        double totalMb = packages.Sum(d => d.SizeBytes) / BytesPerMegabyte;
        int obsoleteCount = packages.Count(d => d.IsObsolete);

        StatusText = $"Se detectaron {packages.Count} controladores OEM ({totalMb:F1} MB en DriverStore). {obsoleteCount} paquetes obsoletos identificados.";
    }

    private async Task PurgeAsync(CancellationToken ct)
    {
        // Paso 1: gate Pro ANTES de tocar el DriverStore.
        if (!await _pro.EnsureProUnlockedAsync("Limpieza Profunda de DriverStore", ct))
            return;

        // Paso 2: elevación.
        if (!EnsureElevated("Purgar paquetes obsoletos del DriverStore mediante pnputil requiere permisos de Administrador."))
            return;

        // Paso 3: identificar obsoletos.
        IReadOnlyList<DriverPackageInfo> obsolete = HasLoaded
            ? Packages.Where(d => d.IsObsolete).ToList()
            : await _drivers.IdentifyObsoleteDriversAsync(ct);

        // With nothing obsolete, the user sees an informational dialog and no delete call is made.
        if (obsolete.Count == 0)
        {
            _dialogs.Info("DriverStore Limpio", "No se encontraron paquetes de controladores obsoletos en el DriverStore.");
            return;
        }

        // This is an estimate from the packages' listed sizes; the amount reported afterwards
        // comes from FreedSizeBytes in the service result.
        double sizeMb = obsolete.Sum(d => d.SizeBytes) / BytesPerMegabyte;

        string purgeQuestion =
            $"Se detectaron {obsolete.Count} controladores obsoletos (versiones antiguas ya reemplazadas).\n\n" +
            $"Espacio estimado a recuperar: {sizeMb:F1} MB.\n\n" +
            "Los controladores activos en uso por tu hardware NUNCA serán eliminados.\n" +
            "¿Deseas eliminarlos de forma segura?";

        // Declining leaves Packages and StatusText unchanged.
        if (!_dialogs.Confirm("Purgar DriverStore", purgeQuestion))
            return;

        // Paso 4: ejecutar limpieza.
        var targetIds = obsolete.Select(d => d.DriverId).ToList();
        // targetIds is kept so that, on full success, the same IDs can be removed from the cached
        // list.
        DriverCleanResult result = await _drivers.DeleteObsoleteDriversAsync(targetIds, ct);

        // Caso exitoso total (cero errores).
        if (result.Success && result.Errors.Count == 0)
        {
            // On full success the cached list is pruned locally instead of being rescanned. If no
            // scan has happened, Packages stays empty.
            if (HasLoaded)
            {
                // IDs are compared case-insensitively, so a difference in letter case alone does
                // not keep a purged package in the list.
                var removedSet = new HashSet<string>(targetIds, StringComparer.OrdinalIgnoreCase);
                Packages = Packages.Where(p => !removedSet.Contains(p.DriverId)).ToList();
            }

            double recoveredMb = result.FreedSizeBytes / BytesPerMegabyte;
            StatusText = $"Limpieza de DriverStore completada: {result.RemovedCount} controladores purgados ({recoveredMb:F1} MB recuperados).";

            _dialogs.Info("DriverStore Limpio",
                $"Limpieza de DriverStore finalizada:\n\n" +
                $"  Controladores purgados: {result.RemovedCount}\n" +
                $"  Espacio recuperado: {recoveredMb:F1} MB");
            return;
        }

        // Estructuramos el texto crudo de errores de pnputil en un mensaje amigable y accionable.
        string errorDetails = FormatPurgeErrors(result.Errors);
        // Falls back to generic text when the result reports failure without any error strings.
        string firstError = result.Errors.Count > 0 ? result.Errors[0] : "error desconocido";

        // Some packages were removed despite errors, so the list is re-enumerated to show what
        // actually remains.
        if (result.RemovedCount > 0)
        {
            // Refrescar lista y mostrar advertencia de éxito parcial.
            if (HasLoaded)
            {
                Packages = await _drivers.EnumDriversAsync(ct);
            }

            double recoveredMb = result.FreedSizeBytes / BytesPerMegabyte;
            Logger.Warn($"Purga parcial de DriverStore: {result.RemovedCount} purgados, {result.Errors.Count} errores: {errorDetails}");

            // Math.Max keeps the count at least 1, because this branch means something failed. For
            // example, Success false with no errors and 3 removed gives "3 purgados, 1 errores
            // (error desconocido)".
            StatusText = $"Purga parcial: {result.RemovedCount} purgados, {Math.Max(1, result.Errors.Count)} errores ({firstError}).";

            _dialogs.Warning("Purga Parcial de DriverStore",
                $"Se purgaron {result.RemovedCount} controladores ({recoveredMb:F1} MB), " +
                $"pero ocurrieron errores en paquetes individuales:\n\n{errorDetails}");
        }
        else
        {
            // Nothing was removed, so Packages is left as it was.
            Logger.Warn("Error al purgar controladores obsoletos: " + errorDetails);

            StatusText = "Error al purgar controladores: " + firstError;

            _dialogs.Error("Error al Purgar DriverStore",
                "No se pudieron eliminar los controladores obsoletos:\n\n" + errorDetails);
        }
    }

    /// <summary>
    /// Limits the list to 10 bullet lines. For example, 13 errors give 10 bullets plus "... y 3
    /// errores adicionales.", and an empty list gives a generic sentence.
    /// </summary>
    private static string FormatPurgeErrors(IReadOnlyList<string> errors)
    {
        if (errors.Count == 0)
            return "Uno o más paquetes no pudieron eliminarse.";

        string sample = string.Join("\n", errors.Take(10).Select(e => "  • " + e));
        if (errors.Count > 10)
            sample += $"\n  ... y {errors.Count - 10} errores adicionales.";

        return sample;
    }

    private async Task CheckUpdatesAsync(CancellationToken ct)
    {
        StatusText = "Buscando actualizaciones de controladores vía Windows Update y Winget...";

        IReadOnlyList<DriverUpdateInfo> updates = await _drivers.CheckDriverUpdatesAsync(ct);

        // An empty result ends the flow with a dialog; nothing is installed or opened.
        if (updates.Count == 0)
        {
            StatusText = "Todos los componentes de hardware cuentan con la última versión disponible.";
            _dialogs.Info("Controladores Actualizados", "No se encontraron controladores pendientes de actualización. Tu sistema está al día.");
            return;
        }

        StatusText = $"Se encontraron {updates.Count} actualizaciones oficiales de controladores listas para instalar.";

        // Yes goes to the same Pro-checked install path as the install command, running inside
        // this command's execution. No opens Windows Update, and any other choice does nothing.
        DialogChoice actualizarDecision = _dialogs.AskYesNoCancel("Actualizaciones de Controladores Detectadas", BuildUpdatesQuestion(updates));

        if (actualizarDecision == DialogChoice.Yes)
        {
            await InstallWithProCheckAsync(ct);
        }
        else if (actualizarDecision == DialogChoice.No)
        {
            OpenWindowsUpdate();
        }
    }

    private static string BuildUpdatesQuestion(IReadOnlyList<DriverUpdateInfo> updates)
    {
        // Each entry ends in its own newline, so joining with "\n" leaves a blank line between
        // devices. An empty installed version is shown as "Base".
        string updatesList = string.Join("\n",
            updates.Select(u =>
                $"   {u.DeviceName} (Origen: {u.UpdateSource})\n" +
                $"   Versión actual: {(string.IsNullOrEmpty(u.InstalledVersion) ? "Base" : u.InstalledVersion)} -> Disponible: {u.AvailableVersion}\n"));

        return $"Se encontraron {updates.Count} actualizaciones oficiales para tus dispositivos:\n\n" +
               $"{updatesList}\n" +
               $" ¿Deseas que JaldeZo descargue e instale estas actualizaciones automáticamente ahora en 1 clic?\n\n" +
               $"   Haz clic en 'Sí' para instalar de forma desatendida.\n" +
               $"   Haz clic en 'No' para abrir el panel oficial de Windows Update.";
    }

    /// <summary>
    /// The Pro gate runs before the elevation check inside InstallAsync, so an unlicensed user is
    /// never asked to restart as Administrator.
    /// </summary>
    private async Task InstallWithProCheckAsync(CancellationToken ct)
    {
        if (!await _pro.EnsureProUnlockedAsync("Instalación Desatendida de Controladores", ct))
            return;

        await InstallAsync(ct);
    }

    private async Task InstallAsync(CancellationToken ct)
    {
        if (!EnsureElevated("Instalar actualizaciones de controladores mediante Windows Update / pnputil requiere permisos de Administrador."))
            return;

        StatusText = "Descargando e instalando actualizaciones oficiales de controladores en segundo plano...";

        // Elevation is confirmed before this call; if it was declined, the method has already
        // returned with the elevation status message.
        DriverInstallSummary summary = await _drivers.InstallDriverUpdatesAsync(ct);
        string message = DescribeInstall(summary);

        StatusText = $"Proceso finalizado: {summary.InstalledCount} controladores instalados.";
        _dialogs.Info("Resultado de Actualización", message);

        // Rescanning refreshes Packages with the newly installed drivers and sets HasLoaded even
        // if no scan had run. It also replaces the "Proceso finalizado" status with the scan
        // summary.
        await ScanAsync(ct);
    }

    private static string DescribeInstall(DriverInstallSummary summary)
    {
        // Installed takes priority over failed, and failed over none. For example, 0 installed and
        // 2 failed give the Windows Update suggestion.
        string message = summary.InstalledCount > 0
            ? $"Se instalaron exitosamente {summary.InstalledCount} actualizaciones:\n\n" +
              string.Join("\n", summary.InstalledTitles.Select(t => "   " + t))
            : summary.FailedCount > 0
                ? "Algunas actualizaciones no pudieron aplicarse automáticamente. Puedes instalarlas desde Windows Update."
              : "No había actualizaciones pendientes.";

        // The reboot note is added to any of the three messages, including "No había
        // actualizaciones pendientes.".
        return summary.RequiresReboot
            ? message + "\n\nWindows requiere reiniciar el equipo para completar la aplicación de los nuevos controladores."
            : message;
    }

    private void OpenWindowsUpdate()
    {
        // A launch failure is only logged as a warning; the user sees no dialog.
        try
        {
            _actions.StartShell(WindowsUpdateUri);
        }
        catch (Exception ex)
        {
            Logger.Warn("Error controlado en OpenWindowsUpdateSettings", ex);
        }
    }

    private async Task BackupAsync(CancellationToken ct)
    {
        // The path is read once, so the status text, the export and the success dialog all name
        // the same folder even if BackupDirectory changes meanwhile.
        string dir = BackupDirectory;
        // CreateDirectory does nothing if the folder already exists. If it throws, the exception
        // escapes to the command's error callback before any export starts.
        Directory.CreateDirectory(dir);

        StatusText = "Exportando controladores a '" + dir + "'...";

        bool ok = await _drivers.BackupDriversAsync(dir, ct);
        if (ok)
        {
            StatusText = "Respaldo exportado con éxito a '" + dir + "'.";
            _dialogs.Info("Copia de Seguridad Completada", "Se exportó una copia completa de todos los controladores OEM a la carpeta:\n\n" + dir);
        }
        else
        {
            // On failure StatusText keeps the "Exportando" message, and only this generic warning
            // is shown.
            _dialogs.Warning("Advertencia", "Hubo un inconveniente al exportar los controladores.");
        }
    }
}
