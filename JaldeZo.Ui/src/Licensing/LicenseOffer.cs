using System.Windows;
using JaldeZo.Ui.Navigation;

namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Texto del apartado de la tienda de JaldeZo.Se muestra al entrar a la sección "Licencia PRO" y en el diálogo de activación.
/// </summary>
public static class LicenseOffer
{
    public const string PriceText = "10 USD (≈ 40.000 COP)";
    public const string PriceNote = "El valor en pesos varía con la tasa del día.";

    public const string LifetimeTerms =
        "Pagas una vez y usas JaldeZo 1.x para siempre, con todas las actualizaciones de la 1.x. Una versión mayor futura podría ser de pago, con descuento para quienes ya compraron.";

    /// <summary>Funciones de velocidad que desbloquea el PRO, por su nombre en el panel.</summary>
    public const string GamerModeFeature = "Modo gamer (0,5 ms)";

    public const string ZeroModeForceFeature = "Modo Cero: cierre forzado";
    public const string ZeroModeReopenFeature = "Modo Cero: volver a abrir las apps";

    /// <summary>Dirección pública de la página de la tienda en el servidor dedicado.</summary>
    public const string LandingUrl = "https://tienda.example/jaldezo/";

    /// <summary>Número de WhatsApp del vendedor, en formato internacional sin signos.</summary>
    public const string WhatsAppNumber = "570000000000";

    private const string PurchaseMessage =
        "Hola, quiero comprar JaldeZo PRO. Te envío la huella de mi equipo: ";

    /// <summary>
    /// Arma el enlace de WhatsApp con la huella del equipo en el mensaje, para que el
    /// vendedor no tenga que pedirla a mano.
    /// </summary>
    public static string BuildPurchaseUrl(string fingerprint)
    {
        // A null fingerprint gives a message with no fingerprint instead of throwing; surrounding
        // spaces are trimmed.
        var text = PurchaseMessage + (fingerprint?.Trim() ?? string.Empty);
        // EscapeDataString percent-encodes spaces, colons and accents so the whole message
        // survives as a single query value.
        return $"https://wa.me/{WhatsAppNumber}?text={Uri.EscapeDataString(text)}";
    }
}
