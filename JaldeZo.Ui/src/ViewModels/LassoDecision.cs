using System.Diagnostics;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Traducción PURA de la autoridad del Lazo a privilegios y acciones reales,
/// tomada junto a la ventana. El ViewModel sólo la <em>aplica</em>: elegir el
/// privilegio correcto antes de escribir exige poder probarlo sin un proceso vivo.
/// </summary>
public sealed record LassoDecision(
    LassoMode Mode,
    ProcessPriorityClass Priority,
    bool ForegroundBoost,
    string LogMessage);
