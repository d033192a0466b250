namespace JaldeZo.Ui.Optimize;

/// <summary>Desenlace de un ajuste en un lote: aplicado, ya activo, no aplicable o fallido.</summary>
public enum TweakResultKind
{
    Applied,
    AlreadyActive,
    NotApplicable,
    Failed,
}
