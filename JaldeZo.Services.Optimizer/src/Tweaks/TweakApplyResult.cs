namespace JaldeZo.Services.Optimizer.Tweaks;

public sealed record TweakApplyResult(TweakOutcome Outcome, string Message)
{
    /// <summary>
    /// RequiresReboot counts as success because the change was written; only the reboot is still
    /// pending.
    /// </summary>
    public bool IsSuccess => Outcome is TweakOutcome.Applied or TweakOutcome.RequiresReboot;

    public static TweakApplyResult Applied(string message = "Aplicado.") =>
        new(TweakOutcome.Applied, message);

    public static TweakApplyResult RequiresReboot(string message = "Aplicado; requiere reiniciar.") =>
        new(TweakOutcome.RequiresReboot, message);

    public static TweakApplyResult Failed(string reason) => new(TweakOutcome.Failed, reason);

    /// <summary>
    /// The reason is prefixed, so callers should pass it without the "No aplicable" wording.
    /// </summary>
    public static TweakApplyResult NotApplicable(string reason) =>
        new(TweakOutcome.NotApplicable, "No aplicable: " + reason);
}
