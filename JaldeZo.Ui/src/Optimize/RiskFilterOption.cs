/*
 * Pairs a display label with a tweak risk level that may be null.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Optimize;

public sealed record RiskFilterOption(string Label, TweakRisk? Risk);
