using System;
using CommunityToolkit.Mvvm.ComponentModel;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Presenta una entrada pendiente del diario con etiquetas amigables (en lugar de los nombres
/// internos del enum) y permite marcarla para reintentar su reversión desde la UI.
/// </summary>
public sealed class PendingJournalEntryViewModel : ObservableObject
{
    private readonly Action<PendingJournalEntryViewModel>? _selectionChanged;
    private bool _isSelected;

    public PendingJournalEntryViewModel(RollbackEntry entry, Action<PendingJournalEntryViewModel>? selectionChanged = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _selectionChanged = selectionChanged;

        Id = entry.Id;
        // Blank or whitespace origins show a placeholder so the column is never empty.
        Origin = string.IsNullOrWhiteSpace(entry.Origin) ? "Sin origen" : entry.Origin;
        Destination = BuildDestination(entry);
        // Hora local del usuario, en un formato consistente: corto, legible y sin ambigüedad de zona.
        LocalTimestamp = entry.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        LastFailure = string.IsNullOrWhiteSpace(entry.LastFailure) ? string.Empty : entry.LastFailure;
        // Obsolete is derived only from a non-blank ObsoleteReason; a failure text alone still
        // leaves the entry Pending.
        IsObsolete = !string.IsNullOrWhiteSpace(entry.ObsoleteReason);
        ObsoleteReason = IsObsolete ? entry.ObsoleteReason! : string.Empty;
        Status = IsObsolete ? "Obsoleta" : "Pendiente";
    }

    public string Id { get; }
    public string Origin { get; }
    public string Destination { get; }
    public string LocalTimestamp { get; }
    public string LastFailure { get; }

    /// <summary>
    /// Una entrada obsoleta es un estado legítimo registrado por su propio origen (p. ej. un ajuste
    /// de red cuya interfaz ya no existe), distinto de un fallo de reversión.
    /// </summary>
    public bool IsObsolete { get; }
    public string ObsoleteReason { get; }
    public string Status { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback fires only on a real change, so setting the same value twice does not
            // notify the owner again.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged?.Invoke(this);
            }
        }
    }

    private static string BuildDestination(RollbackEntry entry)
    {
        // Kinds without a Spanish label fall back to the enum name instead of failing.
        var kind = entry.Kind switch
        {
            RollbackKind.Registry => "Registro",
            RollbackKind.File => "Archivo",
            RollbackKind.Service => "Servicio",
            RollbackKind.PowerPlan => "Plan de energía",
            RollbackKind.NetworkAdapter => "Adaptador de red",
            RollbackKind.ScheduledTask => "Tarea programada",
            _ => entry.Kind.ToString()
        };

        // Example: a Service entry with target "X" and name "Y" gives "Servicio: X (Y)"; with a
        // blank name just "Servicio: X".
        return string.IsNullOrWhiteSpace(entry.Name)
            ? $"{kind}: {entry.Target}"
            : $"{kind}: {entry.Target} ({entry.Name})";
    }
}
