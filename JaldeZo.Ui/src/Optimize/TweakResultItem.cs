namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Resultado de aplicar un ajuste: su identidad, el tipo de desenlace y los
/// textos que se muestran a la persona.
/// </summary>
public sealed record TweakResultItem(
    string Id,
    string Title,
    TweakResultKind Kind,
    string OutcomeText,
    string Message);
