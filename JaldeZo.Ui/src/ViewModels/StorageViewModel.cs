/*
 * Shows the list of storage drives, filling it by scanning every drive through the storage
 * analyzer service. The same private scan runs from two entry points: ScanCommand, whose failures
 * raise a warning dialog, and ActivateAsync, which passes no error callback. The scanned list is
 * kept in Drives. HasLoaded is set only after a scan succeeds, so activation keeps retrying until
 * one scan completes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Drive list + scan.
/// </summary>
public sealed class StorageViewModel : ViewModelBase, ITabViewModel
{
    private readonly IStorageAnalyzerService _storage;
    private readonly IUserDialogs _dialogs;
    private IReadOnlyList<StorageDriveInfo> _drives = Array.Empty<StorageDriveInfo>();
    private bool _hasLoaded;

    public StorageViewModel(IStorageAnalyzerService storage, IUserDialogs dialogs, IAppLogger logger)
        : base(logger)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        ScanCommand = CreateGuardedCommand(
            ct => RunExclusiveAsync(ScanAsync, "Error al escanear unidades:", ct, ShowError));
    }

    public IAsyncRelayCommand ScanCommand { get; }

    public IReadOnlyList<StorageDriveInfo> Drives { get => _drives; private set => SetProperty(ref _drives, value); }

    public bool HasLoaded { get => _hasLoaded; private set => SetProperty(ref _hasLoaded, value); }

    /// <summary>
    /// Passes null instead of ShowError, so a failed scan on activation shows no warning dialog
    /// from this callback. HasLoaded stays false after a failure, so the next activation tries
    /// again.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken) =>
        !HasLoaded
            ? RunExclusiveAsync(ScanAsync, "Error al escanear unidades:", cancellationToken, null)
            : Task.CompletedTask;

    private async Task ScanAsync(CancellationToken ct)
    {
        // Task.Run starts the service call off the calling context. ConfigureAwait(true) resumes
        // on the captured context, where the Drives and HasLoaded change notifications are then
        // raised.
        Drives = await Task.Run(() => _storage.ScanAllDrivesAsync(ct), ct).ConfigureAwait(true);
        HasLoaded = true;
    }

    private void ShowError(Exception ex) => _dialogs.Warning("Error", "Error al escanear unidades: " + ex.Message);
}
