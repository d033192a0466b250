/*
 * Names each check a tweak definition can fail, one member per rule, with values 0 to 13 in
 * declaration order.
 */
namespace JaldeZo.Core.Tweaks;

/// <summary>Validation rule that a tweak definition failed.</summary>
public enum TweakValidationRule
{
    InvalidId,
    DuplicateId,
    EmptyTitle,
    EmptyDescription,
    NoOperations,
    ValueKindMismatch,
    MissingWhatCanBreak,
    MissingForWhom,
    MissingHowToUndo,
    MissingSource,
    InvalidSource,
    UnknownConflict,
    ForbiddenTarget,
    InvalidOperationFormat,
}
