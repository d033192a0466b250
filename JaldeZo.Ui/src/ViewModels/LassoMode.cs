namespace JaldeZo.Ui.ViewModels;

/// <summary>Modo del motor de afinidad (Lazo) que decide <see cref="LassoIntelligence"/>.</summary>
public enum LassoMode
{
    Eco,
    Balanced,
    Gamer,
}
