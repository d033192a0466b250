namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Type of match in registry keys/values.
/// </summary>
public enum RegistryMatchType
{
    /// <summary>
    /// Explicit numbers keep stored or serialized values stable if members are reordered.
    /// </summary>
    KeyName = 0,
    ValueName = 1,
    ValueData = 2
}
