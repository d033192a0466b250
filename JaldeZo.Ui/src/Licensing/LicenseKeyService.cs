namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Servicio de claves que registra el contenedor. Ningún llamador usa miembros suyos: la clave se
/// activa en <see cref="LicenseActivationWindow"/> sobre el servicio de licencias de la aplicación.
/// </summary>
public sealed class LicenseKeyService
{
}
