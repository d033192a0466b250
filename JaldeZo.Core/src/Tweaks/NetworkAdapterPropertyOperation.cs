/*
 * A tweak step that sets a named network adapter property to a string value.
 */
namespace JaldeZo.Core.Tweaks;

public sealed record NetworkAdapterPropertyOperation(
    string PropertyName,
    string Value) : TweakOperation;
