using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Un ajuste visto desde el revisor rápido, en bruto y sin interpretar: qué
/// clave o servicio se toca y qué valor queda. Comparte la marca con la lista,
/// así que desmarcar aquí se ve y se aplica igual que desmarcar por su bloque.
/// </summary>
public sealed class TweakPreviewItem : ObservableObject
{
    public TweakPreviewItem(TweakRowViewModel row, IReadOnlyList<string> currentLines)
    {
        Row = row;
        CurrentLines = currentLines;
        // Change lines are built once here; later changes to the definition's operations are not
        // reflected.
        ChangeLines = row.Definition.Operations.Select(TweakChangeDescriber.Describe).ToList();

        // Row selection changes are relayed as IsIncluded changes so the dialog checkbox stays in
        // step with the list. The handler keeps this item reachable as long as the row lives.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TweakRowViewModel.IsSelected))
            {
                OnPropertyChanged(nameof(IsIncluded));
            }
        };
    }

    public TweakRowViewModel Row { get; }

    public string Id => Row.Id;
    public string Title => Row.Title;
    public string Description => Row.Description;
    public TweakRisk Risk => Row.Risk;
    public string RiskLabel => Row.RiskLabel;

    /// <summary>La descripción de cada operación que aplica el ajuste.</summary>
    public IReadOnlyList<string> ChangeLines { get; }

    /// <summary>Los valores actuales con los que se comparará lo de arriba.</summary>
    public IReadOnlyList<string> CurrentLines { get; }

    /// <summary>Solo lo no técnico del catálogo se reexpone; el resto se
    /// deriva de las operaciones y no se inventa aquí.</summary>
    public string? WhatCanBreak =>
        Row.Risk != TweakRisk.Safe && !string.IsNullOrWhiteSpace(Row.Definition.WhatCanBreak)
            ? Row.Definition.WhatCanBreak
            : null;
    public string? ForWhom => Row.Definition.ForWhom;
    public string? HowToUndo => Row.Definition.HowToUndo;
    public bool IsIrreversible => Row.Definition.IsIrreversible;

    public string? RestartText
    {
        get
        {
            var req = Row.Definition.Requirements;
            if (!req.RequiresReboot)
            {
                return null;
            }

            // Same rule as the batch summary: reboot with admin means restarting the machine,
            // without admin only signing out.
            return req.RequiresAdmin ? "Requiere reiniciar el equipo." : "Requiere cerrar sesión.";
        }
    }

    /// <summary>Comparte la marca con la lista detrás del diálogo.</summary>
    public bool IsIncluded
    {
        get => Row.IsSelected;
        set => Row.IsSelected = value;
    }
}
