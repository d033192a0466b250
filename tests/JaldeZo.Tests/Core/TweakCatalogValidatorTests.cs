using JaldeZo.Core.Tweaks;

namespace JaldeZo.Tests.Core;

/// <summary>
/// Checks TweakCatalogValidator on small catalogs. One valid tweak yields no errors. Forbidden
/// targets are refused whatever the risk level. High-risk texts are required and duplicate ids are
/// reported. Each case varies the Valid template with a with-expression.
/// </summary>
public sealed class TweakCatalogValidatorTests
{
    /// <summary>
    /// The template is a Safe privacy tweak with every field the validator needs, so any error in a
    /// test comes only from what that test changes.
    /// </summary>
    private static TweakDefinition Valid(params TweakOperation[] ops) => new()
    {
        Id = "privacy.no-ads",
        Category = TweakCategory.Privacy,
        Title = "Sin anuncios",
        Description = "Desactiva el identificador de publicidad.",
        Risk = TweakRisk.Safe,
        Operations = ops,
        Sources = ["https://learn.microsoft.com/windows/privacy"],
    };

    private static readonly RegistryValueOperation AdsOff = new(RegistryHive.CurrentUser,
        @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", RegistryValueKindEx.Dword, 0);

    [Fact]
    public void ValidDefinitionPasses() => Assert.Empty(TweakCatalogValidator.Validate([Valid(AdsOff)]));

    [Fact]
    public void ForbiddenTargetsAreRefusedWhateverTheRisk()
    {
        var uac = new RegistryValueOperation(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", RegistryValueKindEx.DWord, 0);
        var defender = new ServiceStartTypeOperation("WinDefend", ServiceStartKind.Disabled);

        // The second tweak keeps the template's Id, so its error is looked up under
        // privacy.no-ads. Both tweaks are Safe, yet ForbiddenTarget is expected for each.
        var errors = TweakCatalogValidator.Validate([Valid(uac) with { Id = "security.uac" }, Valid(defender)]);

        Assert.Contains(errors, e => e.TweakId == "security.uac" && e.Rule == TweakValidationRule.ForbiddenTarget);
        Assert.Contains(errors, e => e.TweakId == "privacy.no-ads" && e.Rule == TweakValidationRule.ForbiddenTarget);
    }

    [Fact]
    public void RiskyTweakNeedsItsTextsAndDuplicatesAreReported()
    {
        // A High risk level with no texts for what can break or how to undo it. The same Id
        // appears twice in the list, so the three different rules are all expected.
        var risky = Valid(AdsOff) with { Risk = TweakRisk.High };

        var errors = TweakCatalogValidator.Validate([risky, Valid(AdsOff)]);

        Assert.Contains(errors, e => e.Rule == TweakValidationRule.MissingWhatCanBreak);
        Assert.Contains(errors, e => e.Rule == TweakValidationRule.MissingHowToUndo);
        Assert.Contains(errors, e => e.Rule == TweakValidationRule.DuplicateId);
    }
}
