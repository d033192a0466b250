namespace JaldeZo.Core.Tweaks;

/// <summary>
/// Identidad canónica de una clave + nombre con la que entra una operación de registro, para que
/// el validador detecte duplicados sí o sí.
/// </summary>
/// <remarks>
/// Replica a propósito la normalización que usa <c>RegistryTweakExecutor</c>: barras hacia atrás,
/// recortado y sin barra final. Si ahí cambia algo, este canónico hay que cambiarlo a la vez.
/// </remarks>
public sealed record RegistryPair
{
    public RegistryPair(RegistryHive hive, string key, string valueName)
    {
        Hive = hive;
        // "/Software/X/ " becomes "Software/X" after the trim, then "Software\X" after the slash
        // swap, so spelling variants compare equal.
        Key = Normalize(key);
        // A null name becomes empty and so equals the default value.
        ValueName = valueName ?? string.Empty;
    }

    public RegistryHive Hive { get; }

    /// <summary>Ruta ya normalizada.</summary>
    public string Key { get; }

    /// <summary>Nombre del valor; vacío significa el valor por defecto.</summary>
    public string ValueName { get; }

    /// <summary>Reduce una ruta a su forma comparable.</summary>
    public static string Normalize(string key) => (key ?? string.Empty).Replace('/', '\\').Trim().Trim('\\');

    /// <summary>
    /// Replaces the record's generated equality so that key and name ignore case; GetHashCode must
    /// keep the same rule.
    /// </summary>
    public bool Equals(RegistryPair? other) =>
        other is not null
        && Hive == other.Hive
        && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase)
        && string.Equals(ValueName, other.ValueName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes each string with the same case-insensitive comparer used in Equals, so equal pairs
    /// land in the same bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Hive,
        StringComparer.OrdinalIgnoreCase.GetHashCode(Key),
        StringComparer.OrdinalIgnoreCase.GetHashCode(ValueName));
}
