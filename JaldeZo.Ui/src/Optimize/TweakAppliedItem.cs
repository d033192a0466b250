/*
 * Holds an applied tweak for display, with a warning that can be bound and updated later, and
 * summarizes a batch of tweak definitions into counts and a short line of text. The summary's
 * reboot and sign-out flags split tweaks that need a reboot by whether they also need admin
 * rights.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Ui.Optimize;

public sealed class TweakAppliedItem : ObservableObject
{
    private string? _warning;

    public TweakAppliedItem(
        string id,
        string title,
        string categoryLabel,
        TweakRisk? risk,
        int entryCount,
        DateTimeOffset appliedAtUtc)
    {
        Id = id;
        Title = title;
        CategoryLabel = categoryLabel;
        Risk = risk;
        EntryCount = entryCount;
        AppliedAtUtc = appliedAtUtc;
    }

    public string Id { get; }
    public string Title { get; }
    public string CategoryLabel { get; }
    public TweakRisk? Risk { get; }
    /// <summary>
    /// A null risk shows as "Desconocido", and IsRisky below is false for it.
    /// </summary>
    public string RiskLabel => Risk is { } risk ? OptimizeText.RiskLabel(risk) : "Desconocido";
    public bool IsRisky => Risk == TweakRisk.Risky;
    public int EntryCount { get; }
    public DateTimeOffset AppliedAtUtc { get; }

    /// <summary>
    /// Aviso opcional que acompaña al ajuste aplicado.
    /// </summary>
    public string? Warning
    {
        get => _warning;
        // SetProperty raises PropertyChanged only when the new warning differs from the stored
        // one.
        set => SetProperty(ref _warning, value);
    }
}

/// <summary>El resumen de qué lleva un lote: cuántos ajustes, cuántos riesgosos y qué exige.</summary>
public sealed record TweakBatchSummary(int Total, int CautionCount, int RiskyCount, bool RequiresReboot, bool RequiresSignOut)
{
    public static TweakBatchSummary From(IEnumerable<TweakDefinition> tweaks)
    {
        // The list is built once so the five counts below don't enumerate the source sequence
        // again.
        var list = tweaks.ToList();
        return new TweakBatchSummary(
            Total: list.Count,
            CautionCount: list.Count(t => t.Risk == TweakRisk.Caution),
            RiskyCount: list.Count(t => t.Risk == TweakRisk.Risky),
            RequiresReboot: list.Any(t => t.Requirements.RequiresReboot && t.Requirements.RequiresAdmin),
            RequiresSignOut: list.Any(t => t.Requirements.RequiresReboot && !t.Requirements.RequiresAdmin));
    }

    /// <summary>Texto breve para la barra fija del lote.</summary>
    public string Text
    {
        get
        {
            // An empty batch gets a fixed message instead of "0 ajustes".
            if (Total == 0)
            {
                return "Ningún ajuste marcado";
            }

            var parts = new List<string> { Total == 1 ? "1 ajuste" : $"{Total} ajustes" };
            if (CautionCount > 0)
            {
                parts.Add($"{CautionCount} con precaución");
            }

            if (RiskyCount > 0)
            {
                parts.Add(RiskyCount == 1 ? "1 riesgoso" : $"{RiskyCount} riesgosos");
            }

            // A restart hides the sign-out note. For example, 3 tweaks with 1 caution, 2 risky and
            // a reboot give "3 ajustes, 1 con precaución, 2 riesgosos, requiere reinicio".
            if (RequiresReboot)
            {
                parts.Add("requiere reinicio");
            }
            else if (RequiresSignOut)
            {
                parts.Add("requiere cerrar sesión");
            }

            return string.Join(", ", parts);
        }
    }
}
