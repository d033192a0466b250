/*
 * Checks how tweaks are gated by risk and category, which profiles are free, and how catalog
 * categories map to the optimize hub's sections. It also checks which confirmation steps a risky
 * tweak still needs for a given input.
 */
using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks.Catalog;
using JaldeZo.Ui.Optimize;
using JaldeZo.Ui.Tweaks;

namespace JaldeZo.Tests.UiTabs;

public sealed class OptimizeRulesTests
{
    /// <summary>
    /// Only category and risk vary between cases; id and title are fixed.
    /// </summary>
    private static TweakDefinition Tweak(TweakCategory category, TweakRisk risk) =>
        new() { Id = "t", Title = "t", Category = category, Risk = risk };

    /// <summary>
    /// Risky is Pro even for Privacy. Safe Privacy is Free. For Caution the category decides:
    /// CpuMemory is Free, Background is Pro and SecurityHardening stays Caution.
    /// </summary>
    [Theory]
    [InlineData(TweakCategory.Privacy, TweakRisk.Safe, TweakAccess.Free)]
    [InlineData(TweakCategory.CpuMemory, TweakRisk.Caution, TweakAccess.Free)]
    [InlineData(TweakCategory.Background, TweakRisk.Caution, TweakAccess.Pro)]
    [InlineData(TweakCategory.SecurityHardening, TweakRisk.Caution, TweakAccess.Caution)]
    [InlineData(TweakCategory.Privacy, TweakRisk.Risky, TweakAccess.Pro)]
    public void AccessFollowsRiskThenCategory(TweakCategory category, TweakRisk risk, TweakAccess expected) =>
        Assert.Equal(expected, TweakAccessPolicy.GetAccess(Tweak(category, risk)));

    [Fact]
    public void OnlyTheListedProfilesAreFree()
    {
        // Every profile in the built-in list is free, while a profile built here with an unlisted
        // id is Pro.
        Assert.All(TweakProfiles.All, p => Assert.False(p.IsProProfile));
        Assert.True(new TweakProfile("gamer", "Gamer", "", []).IsProProfile);
    }

    [Fact]
    public void EveryCatalogTweakFallsInOneOfTheHubSections()
    {
        Assert.Equal("Teclado y periféricos", OptimizeText.CategoryLabel(TweakCategory.Peripherals));
        Assert.Equal("Explorador y escritorio", OptimizeText.CategoryLabel(TweakCategory.WindowsExplorer));
        // Ten distinct categories are expected in CategoryOrder.
        Assert.Equal(10, OptimizeText.CategoryOrder.Distinct().Count());
        // The hub groups rows only under CategoryOrder, so a tweak of any other category is never listed.
        Assert.All(TweakCatalog.Default.All, t => Assert.Contains(t.Category, OptimizeText.CategoryOrder));
    }

    [Fact]
    public void RiskyNeedsTheBoxAndTheWordAndIrreversibleItsOwnBox()
    {
        // No box ticked and an empty word.
        var nothing = new RiskConfirmationInput(false, "", false);
        // Risky and irreversible with nothing done lists all three steps in this order.
        Assert.Equal(
            new[] { RiskConfirmationStep.AcknowledgeUnderstood, RiskConfirmationStep.TypeRequiredWord, RiskConfirmationStep.AcknowledgeIrreversible },
            RiskConfirmationPolicy.Evaluate(TweakRisk.Risky, true, nothing).MissingSteps);
        // Caution needs no confirmation at all.
        Assert.Empty(RiskConfirmationPolicy.Evaluate(TweakRisk.Caution, false, nothing).MissingSteps);
        // The word is accepted after trimming and regardless of case, and a reversible tweak needs
        // no irreversible box.
        Assert.Empty(RiskConfirmationPolicy.Evaluate(TweakRisk.Risky, false, new RiskConfirmationInput(true, " ENTIENDO ", false)).MissingSteps);
        // A trailing question mark is not stripped, so only the word step stays missing.
        Assert.Equal(new[] { RiskConfirmationStep.TypeRequiredWord },
            RiskConfirmationPolicy.Evaluate(TweakRisk.Risky, false, new RiskConfirmationInput(true, "entiendo?", false)).MissingSteps);
    }
}
