namespace JaldeZo.Ui.ViewModels;

/// <summary>Severidad de un estado, que la vista traduce a un color o icono.</summary>
public enum StatusSeverity
{
    /// <summary>Sin severidad (valor por defecto).</summary>
    Neutral,
    Ok,
    Caution,
    Danger,
}
