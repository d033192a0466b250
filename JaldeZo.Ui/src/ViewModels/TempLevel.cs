namespace JaldeZo.Ui.ViewModels;

/// <summary>Nivel de temperatura mostrado en la pestaña de hardware.</summary>
public enum TempLevel
{
    Ok,
    Warm,
    Hot,
    Unknown,
}
