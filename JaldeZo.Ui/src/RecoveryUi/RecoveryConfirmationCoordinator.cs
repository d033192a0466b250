using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;

namespace JaldeZo.Ui.RecoveryUi;

/// <summary>
/// Pide la confirmación de la persona antes de las operaciones de recuperación que la exigen
/// (/ResetBase, CHKDSK /f, copias con datos sensibles) y solo entonces las llama confirmadas.
/// Devuelve null cuando la persona no confirma.
/// </summary>
public sealed class RecoveryConfirmationCoordinator
{
    private readonly IRecoveryConfirmedOperations _operations;
    private readonly IUserDialogs _dialogs;

    public RecoveryConfirmationCoordinator(IRecoveryConfirmedOperations operations, IUserDialogs dialogs)
    {
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <summary>Limpieza del almacén de componentes; con /ResetBase solo tras confirmarlo.</summary>
    public async Task<ComponentCleanupResult?> CleanupComponentStoreAsync(bool resetBase, CancellationToken cancellationToken)
    {
        if (resetBase && !_dialogs.Confirm("Limpieza de componentes",
                "/ResetBase elimina las versiones anteriores de los componentes: las actualizaciones instaladas ya no se podrán desinstalar. ¿Continuar?"))
            return null;

        return await _operations.CleanupComponentStoreAsync(resetBase, resetBase, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>CHKDSK; la reparación (/f) solo tras confirmarla.</summary>
    public async Task<RepairOperationResult?> RunCheckDiskAsync(string volume, bool fixErrors, CancellationToken cancellationToken)
    {
        if (fixErrors && !_dialogs.Confirm("CHKDSK",
                $"Reparar {volume} bloquea la unidad y, si es la del sistema, se hará en el próximo reinicio. Cierra lo que tengas abierto en ella. ¿Continuar?"))
            return null;

        return await _operations.RunCheckDiskAsync(volume, fixErrors, fixErrors, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Copia de los perfiles de navegador (contienen contraseñas y cookies) tras confirmarlo.</summary>
    public async Task<UserDataBackupResult?> BackupBrowserProfilesAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        if (!_dialogs.Confirm("Copia de navegadores",
                $"La copia incluye datos sensibles (contraseñas guardadas, cookies, historial) y se guardará sin cifrar en:\n{targetDirectory}\n\n¿Continuar?"))
            return null;

        return await _operations.BackupBrowserProfilesAsync(targetDirectory, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Copia de las partidas guardadas tras confirmarlo.</summary>
    public async Task<UserDataBackupResult?> BackupGameSavesAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        if (!_dialogs.Confirm("Copia de partidas",
                $"Se copiarán tus partidas guardadas (pueden incluir datos de tu cuenta) en:\n{targetDirectory}\n\n¿Continuar?"))
            return null;

        return await _operations.BackupGameSavesAsync(targetDirectory, true, cancellationToken).ConfigureAwait(false);
    }
}
