using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.RecoveryUi;

/// <summary>
/// Pestaña Recuperación: SFC, DISM, limpieza de componentes, CHKDSK, claves de licencia de Windows/Office y
/// copias de navegadores y partidas. Cada resultado se añade al registro de la pestaña.
/// </summary>
public sealed class RecoveryViewModel : ViewModelBase, ITabViewModel
{
    private readonly IRecoveryService _recovery;
    private readonly RecoveryConfirmationCoordinator _confirmed;
    private readonly IUserDialogs _dialogs;
    private readonly StringBuilder _log = new();
    private string _volume = "C:";
    private bool _fixErrors;
    private bool _resetBase;
    private string _backupDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JaldeZo", "Copias");

    public RecoveryViewModel(IRecoveryService recovery, RecoveryConfirmationCoordinator confirmed, IUserDialogs dialogs, IAppLogger logger, IUiDispatcher? ui = null)
        : base(logger, ui)
    {
        _recovery = recovery ?? throw new ArgumentNullException(nameof(recovery));
        _confirmed = confirmed ?? throw new ArgumentNullException(nameof(confirmed));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

        SfcCommand = Guarded(async ct => Append(await _recovery.RunSystemFileCheckerAsync(ct).ConfigureAwait(true)), "Error en SFC:");
        DismScanCommand = Guarded(async ct => Append(await _recovery.RunDismScanHealthAsync(ct).ConfigureAwait(true)), "Error en DISM:");
        DismRestoreCommand = Guarded(async ct => Append(await _recovery.RunDismRestoreHealthAsync(ct).ConfigureAwait(true)), "Error en DISM:");
        ComponentCleanupCommand = Guarded(CleanupAsync, "Error en la limpieza de componentes:");
        CheckDiskCommand = Guarded(CheckDiskAsync, "Error en CHKDSK:");
        ExtractLicensesCommand = Guarded(ExtractLicensesAsync, "Error al leer las licencias:");
        BackupBrowsersCommand = Guarded(async ct => Append(await _confirmed.BackupBrowserProfilesAsync(BackupDirectory, ct).ConfigureAwait(true)), "Error en la copia:");
        BackupGameSavesCommand = Guarded(async ct => Append(await _confirmed.BackupGameSavesAsync(BackupDirectory, ct).ConfigureAwait(true)), "Error en la copia:");
    }

    public IAsyncRelayCommand SfcCommand { get; }
    public IAsyncRelayCommand DismScanCommand { get; }
    public IAsyncRelayCommand DismRestoreCommand { get; }
    public IAsyncRelayCommand ComponentCleanupCommand { get; }
    public IAsyncRelayCommand CheckDiskCommand { get; }
    public IAsyncRelayCommand ExtractLicensesCommand { get; }
    public IAsyncRelayCommand BackupBrowsersCommand { get; }
    public IAsyncRelayCommand BackupGameSavesCommand { get; }

    /// <summary>Registro de resultados (se muestra en TxtRecoveryLogs).</summary>
    public string LogText => _log.ToString();

    /// <summary>Unidad para CHKDSK, p. ej. "C:".</summary>
    public string Volume { get => _volume; set => SetProperty(ref _volume, value ?? string.Empty); }

    /// <summary>CHKDSK repara (/f) en lugar de solo analizar.</summary>
    public bool FixErrors { get => _fixErrors; set => SetProperty(ref _fixErrors, value); }

    /// <summary>Limpieza de componentes con /ResetBase.</summary>
    public bool ResetBase { get => _resetBase; set => SetProperty(ref _resetBase, value); }

    /// <summary>Carpeta donde se guardan las copias.</summary>
    public string BackupDirectory { get => _backupDirectory; set => SetProperty(ref _backupDirectory, value ?? string.Empty); }

    /// <summary>La pestaña no ejecuta nada sola: todas las operaciones las pide la persona.</summary>
    public Task ActivateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private IAsyncRelayCommand Guarded(Func<CancellationToken, Task> operation, string errorPrefix) =>
        CreateGuardedCommand(ct => RunExclusiveAsync(operation, errorPrefix, ct,
            ex => _dialogs.Error("Recuperación", $"{errorPrefix} {ex.Message}")));

    private async Task CleanupAsync(CancellationToken ct)
    {
        ComponentCleanupResult? result = await _confirmed.CleanupComponentStoreAsync(ResetBase, ct).ConfigureAwait(true);
        if (result is null)
        {
            StatusText = "Operación cancelada.";
            return;
        }

        Write($"Limpieza de componentes: {SpanishLabels.Repair(result.Status)} · {result.PackagesRemoved} componentes · " +
              $"{result.SpaceReclaimedBytes / (1024 * 1024)} MB liberados{(result.ResetBase ? " · /ResetBase aplicado" : string.Empty)}");
        if (!string.IsNullOrWhiteSpace(result.Summary)) Write("  " + result.Summary);
    }

    private async Task CheckDiskAsync(CancellationToken ct) =>
        Append(await _confirmed.RunCheckDiskAsync(Volume.Trim(), FixErrors, ct).ConfigureAwait(true));

    private async Task ExtractLicensesAsync(CancellationToken ct)
    {
        IReadOnlyList<LicenseInfo> licenses = await _recovery.ExtractLicensesAsync(ct).ConfigureAwait(true);
        if (licenses.Count == 0) Write("Licencias: no se encontró ninguna.");
        foreach (LicenseInfo license in licenses)
        {
            Write($"Licencia: {license.ProductName} · {SpanishLabels.LicenseKind(license.Type)} · {SpanishLabels.Activation(license.ActivationStatus)} · " +
                  $"Clave: {license.ProductKey ?? license.DigitalLicenseId ?? "(no disponible)"}");
        }
    }

    private void Append(RepairOperationResult? result)
    {
        if (result is null)
        {
            StatusText = "Operación cancelada.";
            return;
        }

        Write($"{result.OperationName}: {SpanishLabels.Repair(result.Status)} · {result.Summary}");
        foreach (string file in result.AffectedFiles) Write("  " + file);
        if (!string.IsNullOrWhiteSpace(result.LogFilePath)) Write("  Registro: " + result.LogFilePath);
    }

    private void Append(UserDataBackupResult? result)
    {
        if (result is null)
        {
            StatusText = "Operación cancelada.";
            return;
        }

        string what = result.Category == BackupCategory.Browsers ? "Copia de navegadores" : "Copia de partidas";
        Write($"{what}: {(result.Success ? "completada" : "con errores")} · {result.FilesCopied} archivos · {result.DestinationPath}");
        foreach (string error in result.Errors) Write("  " + error);
    }

    private void Write(string line)
    {
        _log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {line}");
        OnPropertyChanged(nameof(LogText));
        StatusText = line;
    }
}
