using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Contrato del motor de ajustes: detectar, aplicar y revertir un <see cref="TweakDefinition"/>.</summary>
public interface ITweakEngine
{
    /// <summary>Origen con el que el motor etiqueta en el diario las entradas de un ajuste.</summary>
    static string OriginOf(string tweakId) => "Tweak:" + tweakId;

    /// <summary>Lee del equipo si el ajuste está aplicado.</summary>
    Task<TweakStateResult> DetectAsync(TweakDefinition tweak, CancellationToken cancellationToken = default);

    /// <summary>Registra el estado previo y aplica el ajuste.</summary>
    Task<TweakApplyResult> ApplyAsync(TweakDefinition tweak, CancellationToken cancellationToken = default);

    /// <summary>Restaura lo que el ajuste registró; <paramref name="force"/> ignora cambios posteriores.</summary>
    Task<TweakRevertResult> RevertAsync(TweakDefinition tweak, bool force = false, CancellationToken cancellationToken = default);
}
