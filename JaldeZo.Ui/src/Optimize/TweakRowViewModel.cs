using CommunityToolkit.Mvvm.ComponentModel;
using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Fila de un ajuste del catálogo para el asistente «Optimizar Windows».
///
/// Empieza en «Comprobando…»: el VM no llama a la lectura real (eso hace el
/// código que cablea la pestaña, con los servicios reales). La fila expone
/// texto ya resuelto para pintar — título, explicación, etiqueta de riesgo
/// legible y estado en palabras llanas — y nada de códigos internos.
/// La selección solo es posible cuando el ajuste procede en este equipo
/// (Activo, Inactivo o Parcial).
/// </summary>
public sealed class TweakRowViewModel : ObservableObject
{
    /// <summary>
    /// No value is set here, so this starts as Checking, the enum's zero value, until ApplyDetected
    /// or MarkUnavailable runs.
    /// </summary>
    private TweakRowState _state;
    private bool _isSelected;
    private bool _isProLocked;
    private string _stateText = "Comprobando...";
    private string _stateReason = string.Empty;

    public TweakRowViewModel(TweakDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    // ——— Identidad y datos del catálogo ———

    public TweakDefinition Definition { get; }

    public string Id => Definition.Id;

    public string Title => Definition.Title;

    public string Description => Definition.Description;

    // ——— Ajustes Pro ———

    /// <summary>
    /// Bloqueo por suscripción: la persona puede ver el ajuste y su estado
    /// real, pero está bloqueado si no tiene Pro.
    /// </summary>
    public bool IsProLocked
    {
        get => _isProLocked;
        private set => SetProperty(ref _isProLocked, value);
    }

    /// <summary>Insignia de los ajustes Pro.</summary>
    public string ProBadgeText => "PRO";

    /// <summary>¿La política de acceso lo marca como Pro?</summary>
    public bool RequiresPro => TweakAccessPolicy.RequiresPro(Definition);

    /// <summary>
    /// Reevalúa el bloqueo para este usuario según tenga o no Pro.
    /// </summary>
    internal void RefreshProLock(bool userHasPro)
    {
        // A tweak locks only when it requires Pro and the user lacks it. Pro users and non-Pro
        // tweaks are never locked.
        IsProLocked = !userHasPro && RequiresPro;
    }

    public TweakRisk Risk => Definition.Risk;

    public string RiskLabel => OptimizeText.RiskLabel(Definition.Risk);

    public bool IsRisky => Definition.Risk == TweakRisk.Risky;

    public string CategoryLabel => OptimizeText.CategoryLabel(Definition.Category);

    // ——— Estado en vivo ———

    public TweakRowState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                // CanSelect is derived from State, so bindings must be told it changed whenever
                // State actually changes.
                OnPropertyChanged(nameof(CanSelect));
            }
        }
    }

    public string StateText
    {
        get => _stateText;
        private set => SetProperty(ref _stateText, value);
    }

    /// <summary>
    /// Texto crudo del detector (razón corta) para mostrar justo al lado del
    /// veredicto en el estado actual.
    /// Vacío mientras se comprueba.
    /// </summary>
    public string StateReason
    {
        get => _stateReason;
        private set => SetProperty(ref _stateReason, value);
    }

    /// <summary>No disponible/No aplicable no se marcan (y no se aplican).</summary>
    public bool CanSelect => State is TweakRowState.Inactive or TweakRowState.Partial or TweakRowState.Active;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Marcable solo cuando el ajuste procede en este equipo/edición.
            // CanSelect cubre Activo (reversible: desactiva para revertir) además de
            // Inactivo/Parcial; NotApplicable/Unavailable quedan no marcables.
            var effective = value && CanSelect;

            // A request to select is forced to false while the state can't be selected, so
            // Checking, NotApplicable and Unavailable rows never hold a selection.
            SetProperty(ref _isSelected, effective);
        }
    }

    /// <summary>Marcar/desmarcar en bloque; los arriesgados nunca se marcan en bloque.</summary>
    internal void SetSelectedByBulk(bool selected)
    {
        // Risky tweaks are left untouched by bulk select and bulk clear alike. Only an individual
        // click changes them.
        if (IsRisky)
        {
            return;
        }

        IsSelected = selected;
    }

    // ——— Aplicación de la lectura real ———

    /// <summary>Aplica el resultado del backend a la fila.</summary>
    internal void ApplyDetected(TweakStateResult result)
    {
        switch (result.State)
        {
            case TweakState.Active:
                Set(TweakRowState.Active, "Activo", result.Reason);
                break;

            case TweakState.Inactive:
                Set(TweakRowState.Inactive, "Inactivo", result.Reason);
                break;

            case TweakState.Partial:
                Set(TweakRowState.Partial, "Parcial", result.Reason);
                break;

            case TweakState.NotApplicable:
                // The reason is appended to the visible text only when it has content, so a blank
                // reason doesn't leave a dangling colon.
                Set(
                    TweakRowState.NotApplicable,
                    string.IsNullOrWhiteSpace(result.Reason)
                        ? "No aplicable en tu equipo"
                        : "No aplicable en tu equipo: " + result.Reason,
                    result.Reason);
                break;

            // Any backend state not listed above, Unknown included, becomes Unavailable rather
            // than an invented verdict.
            default:
                MarkUnavailable(result.Reason);
                break;
        }
    }

    /// <summary>No se pudo leer el estado (error de backend / Unknown).</summary>
    internal void MarkUnavailable(string reason)
    {
        Set(TweakRowState.Unavailable, "No disponible", reason);
    }

    private void Set(TweakRowState state, string text, string reason)
    {
        // State is assigned first so that CanSelect already reflects the new state when it is
        // checked below.
        State = state;
        StateText = text;
        StateReason = reason;

        // No procede marcar ni aplicar este ajuste aquí
        // (No disponible = no se pudo comprobar; No aplicable = el equipo no lo necesita).
        if (!CanSelect)
        {
            // This drops a selection made while the earlier state allowed it, so a row that
            // becomes unselectable is never applied.
            IsSelected = false;
        }
    }
}
