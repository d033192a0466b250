namespace JaldeZo.Ui.Tweaks;

/// <summary>Paso de confirmación que falta para aplicar un ajuste riesgoso o irreversible (en el orden en que se piden).</summary>
public enum RiskConfirmationStep
{
    /// <summary>Marcar «Entiendo el riesgo».</summary>
    AcknowledgeUnderstood,
    /// <summary>Escribir la palabra ENTIENDO.</summary>
    TypeRequiredWord,
    /// <summary>Marcar «Sé que esto no se puede deshacer».</summary>
    AcknowledgeIrreversible,
}
