namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Sufijo "(PRO)" para opciones de las secciones PRO, de modo que el
/// usuario sabe de antemano qué le costará usarlas. Única marca del PRO visible en
/// el panel lateral; el resto se bloquea al intentar usarlo.
/// </summary>
public static class ProLabel
{
    /// <summary>Sufijo que se añade a toda opción PRO para que el usuario sepa que le costará usarla.</summary>
    public const string Suffix = " (PRO)";

    /// <summary>Devuelve el texto con el sufijo si el usuario no tiene PRO; si lo tiene, el texto tal cual.</summary>
    public static string Format(string text, bool isPro) => isPro ? text : text + Suffix;
}
