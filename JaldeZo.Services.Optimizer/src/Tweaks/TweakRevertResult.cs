namespace JaldeZo.Services.Optimizer.Tweaks;

public sealed record TweakRevertResult(TweakOutcome Outcome, string Message)
{
    /// <summary>
    /// A revert reports success through the Applied outcome, so IsSuccess tests the same outcomes
    /// as an apply result.
    /// </summary>
    public bool IsSuccess => Outcome is TweakOutcome.Applied or TweakOutcome.RequiresReboot;

    public static TweakRevertResult Reverted(string message = "Revertido al estado anterior.") =>
        new(TweakOutcome.Applied, message);

    public static TweakRevertResult Failed(string reason) => new(TweakOutcome.Failed, reason);

    public static TweakRevertResult NotApplicable(string reason) =>
        new(TweakOutcome.NotApplicable, "No aplicable: " + reason);

    /// <summary>
    /// Carries the reason unprefixed, unlike NotApplicable.
    /// </summary>
    public static TweakRevertResult StateChanged(string reason) =>
        new(TweakOutcome.StateChanged, reason);
}
