namespace JaldeZo.Core.Tweaks;

/// <summary>
/// Writes one registry value under the given hive and path.
/// </summary>
public sealed record RegistryValueOperation(
    RegistryHive Hive,
    string Path,
    string Name,
    RegistryValueKindEx Kind,
    object? Value) : TweakOperation;
