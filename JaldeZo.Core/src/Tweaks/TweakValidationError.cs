/*
 * One validation failure: the tweak's id, the rule that was broken, and a message.
 */
namespace JaldeZo.Core.Tweaks;

public sealed record TweakValidationError(
    string TweakId,
    TweakValidationRule Rule,
    string Message);
