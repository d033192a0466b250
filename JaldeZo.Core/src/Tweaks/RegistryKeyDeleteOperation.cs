namespace JaldeZo.Core.Tweaks;

/// <summary>
/// Deletes one registry key under the given hive.
/// </summary>
public sealed record RegistryKeyDeleteOperation(
    RegistryHive Hive,
    string Path) : TweakOperation;
