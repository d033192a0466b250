namespace JaldeZo.Core.Tweaks;

/// <summary>
/// Sets the start type of one Windows service.
/// </summary>
public sealed record ServiceStartTypeOperation(
    string ServiceName,
    ServiceStartKind StartType) : TweakOperation;
