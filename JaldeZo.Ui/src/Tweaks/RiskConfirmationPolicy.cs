using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Tweaks;

/// <summary>
/// Qué confirmaciones exige un ajuste: uno riesgoso pide marcar «Entiendo el riesgo» y escribir ENTIENDO;
/// uno irreversible pide además marcar «Sé que esto no se puede deshacer».
/// </summary>
public static class RiskConfirmationPolicy
{
    /// <summary>Palabra que hay que escribir para un ajuste riesgoso.</summary>
    public const string RequiredWord = "ENTIENDO";

    /// <summary>Devuelve los pasos que faltan para el ajuste con este riesgo.</summary>
    public static RiskConfirmationResult Evaluate(TweakRisk risk, bool isIrreversible, RiskConfirmationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var missing = new List<RiskConfirmationStep>();
        if (risk == TweakRisk.Risky)
        {
            if (!input.Understood) missing.Add(RiskConfirmationStep.AcknowledgeUnderstood);
            if (!string.Equals(input.TypedWord?.Trim(), RequiredWord, StringComparison.Ordinal)) missing.Add(RiskConfirmationStep.TypeRequiredWord);
        }

        if (isIrreversible && !input.IrreversibleAcknowledged)
            missing.Add(RiskConfirmationStep.AcknowledgeIrreversible);

        return new RiskConfirmationResult(missing);
    }
}
