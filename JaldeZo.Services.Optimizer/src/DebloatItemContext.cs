using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Contexto de la aplicación de un ajuste: los avisos que deja y las entradas que registró
/// en el diario.
/// </summary>
internal sealed class DebloatItemContext
{
    /// <summary>
    /// The key prefixes every warning and ties journal entries to this tweak's origin.
    /// </summary>
    public DebloatItemContext(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Only entries actually written to the journal in this run, which UndoRegistry can revert in
    /// reverse.
    /// </summary>
    public List<RollbackEntry> Recorded { get; } = new();

    /// <summary>
    /// Example: key "ai.copilot_button" turns "x" into "ai.copilot_button: x".
    /// </summary>
    public void Warn(string message) => Warnings.Add($"{Key}: {message}");
}
