using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Ui.Uninstall;

/// <summary>Pregunta a la persona qué residuos enviar a cuarentena; null si cancela.</summary>
public interface IPurgeSelectionPrompt
{
    /// <summary>Muestra el plan y devuelve lo marcado. Se llama en el hilo de UI.</summary>
    ResidualSelection? Prompt(PurgePlan plan, string quarantineRoot);
}
