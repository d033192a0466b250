using System.Windows;
using JaldeZo.Core.Interfaces;
using JaldeZo.Ui.Dialogs;

namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Entrada de la clave de licencia: abre la ventana de activación sobre el servicio de licencias
/// de la aplicación. Es la respuesta de <see cref="ProGate.ActivationPrompt"/>.
/// </summary>
public sealed class LicenseKeyService
{
    private readonly IAppLicenseService _licenses;
    private readonly IUserDialogs _dialogs;

    public LicenseKeyService(IAppLicenseService licenses, IUserDialogs dialogs)
    {
        _licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <summary>Pide la clave en una ventana modal; devuelve si se activó una licencia.</summary>
    public bool PromptForKey(Window? owner) =>
        new LicenseActivationWindow(_licenses, _dialogs) { Owner = owner }.ShowDialog() == true;
}
