using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;

namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Puerta de las funciones PRO: consulta la licencia, ofrece la activación cuando
/// falta y publica el estado PRO efectivo a la shell y a las pantallas.
/// <para>
/// El modo gratis de pruebas tiene dos interruptores acumulativos y ninguno persiste:
/// <list type="bullet">
///   <item>el interruptor de entorno <c>WD_FORCE_FREE</c>
///     (<see cref="ForceFreeSwitch"/>), reproducible y sin código, solo en
///     builds de depuración;</item>
///   <item>el simulador de la aplicación (<see cref="SimulateFree"/>),
///     reversible y también accesible en Release.</item>
/// </list>
/// Se evalúan al CONSTRUIR la instancia: no hay setter con el que engañar y el
/// ejecutable de entrega se comporta igual que hasta ahora. El estado se publica por
/// <see cref="Changed"/> y por <see cref="SimulatedFree"/> para la leyenda ámbar.
/// </para>
/// </summary>
public sealed class ProGate : IProGate
{
    private readonly IAppLicenseService _licenses;
    private readonly IUserDialogs _dialogs;

    /// <summary>
    /// Raw license state as last set; readers should use IsPro, which also applies the simulation
    /// switches.
    /// </summary>
    private bool _isPro;

    /// <summary>
    /// <see langword="true"/> si ALGÚN interruptor de pruebas simula el plan
    /// gratis ahora mismo: el del entorno (solo en depuración) o el del simulador de la
    /// app (reversible, también en Release). Es lo que toda la app debe mostrar.
    /// </summary>
    public bool SimulateFree
    {
        get;
        init;
    } = ForceFreeSwitch.IsActive;

    /// <summary>Crear la puerta.</summary>
    /// <remarks>
    /// <see cref="SimulateFree"/> recibe solo el entorno; el simulador lo añade
    /// la capa de presentación por construcción, SIN setter.
    /// </remarks>
    public ProGate(IAppLicenseService licenses, IUserDialogs dialogs)
    {
        _licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <inheritdoc />
    public bool SimulatedFree => SimulateFree;

    /// <summary>
    /// Estado PRO <b>efectivo</b> publicado a la shell y a las pantallas: el PRO
    /// activo se ignora mientras algún interruptor de pruebas mande.
    /// </summary>
    public bool IsPro => _isPro && !SimulateFree;

    /// <summary>Se dispara cuando <see cref="IsPro"/> cambia, para repintar el bloqueo.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Se dispara cada vez que el usuario completa una activación, aunque la aplicación
    /// ya estuviera desbloqueada desde el arranque y <see cref="IsPro"/> no haya cambiado
    /// (<see cref="Changed"/> no se dispara en ese caso). Lo usa la shell para refrescar
    /// el estado del sistema y los catálogos por lo mismo que se desbloqueó.
    /// </summary>
    public event EventHandler? ActivationCompleted;

    /// <summary>Pregunta por la clave y, si se activa, devuelve si la app quedó desbloqueada.</summary>
    public Func<bool>? ActivationPrompt { get; set; }

    /// <summary>Fija el estado PRO y avisa si cambió.</summary>
    public void SetPro(bool isPro)
    {
        // Setting the same value raises no event, so subscribers repaint only on real changes.
        if (_isPro == isPro)
        {
            return;
        }

        _isPro = isPro;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Permite pasar si está desbloqueada; si no, ofrece activar.</summary>
    public async Task<bool> EnsureProUnlockedAsync(string featureName, CancellationToken cancellationToken = default)
    {
        // While free mode is simulated, the license service is not queried at all and the
        // activation offer is always shown.
        if (!SimulateFree
            && await _licenses.IsFeatureUnlockedAsync(ProFeature.Pro, cancellationToken).ConfigureAwait(true))
        {
            return true;
        }

        // Declining the dialog returns false without opening activation.
        if (!_dialogs.Confirm(
                "Función PRO",
                $"«{featureName}» requiere JaldeZo PRO: {LicenseOffer.PriceText}.\n" +
                $"{LicenseOffer.LifetimeTerms}\n\n" +
                "¿Quieres abrir la activación de la licencia?"))
        {
            return false;
        }

        return await RequestActivationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Abre la activación y empuja el nuevo estado PRO.</summary>
    public async Task<bool> RequestActivationAsync(CancellationToken cancellationToken = default)
    {
        // With no prompt set, or when the prompt returns false or null, nothing changes and false
        // is returned.
        if (ActivationPrompt?.Invoke() != true)
        {
            return false;
        }

        // Re-queried after the prompt rather than trusting its result; under simulated free mode
        // this is always false, which also clears _isPro.
        var unlocked = !SimulateFree
            && await _licenses
                .IsFeatureUnlockedAsync(ProFeature.Pro, cancellationToken)
                .ConfigureAwait(true);
        SetPro(unlocked);
        if (unlocked)
        {
            // Raised on every successful activation, even when SetPro saw no change and skipped
            // Changed.
            ActivationCompleted?.Invoke(this, EventArgs.Empty);
        }

        return unlocked;
    }
}
