namespace JaldeZo.Core.Tweaks;

/// <summary>
/// One change a tweak makes; each kind of change is a record that derives from this one.
/// </summary>
public abstract record TweakOperation;
