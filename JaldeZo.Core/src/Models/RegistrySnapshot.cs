using System.Globalization;

using JaldeZo.Core.Interfaces;

namespace JaldeZo.Core.Models;

/// <summary>Captura y (de)serialización del estado de un valor de registro para reversión.</summary>
public static class RegistrySnapshot
{
    /// <summary>Observa el valor antes del cambio propuesto, sin escribir en el registro.</summary>
    public static RollbackEntry Capture(IRegistryAccessor registry, string sessionId,
        string keyPath, string valueName, object newValue)
    {
        ArgumentNullException.ThrowIfNull(registry);

        var keyExisted = registry.KeyExists(keyPath);
        // Name matching is case-insensitive, since registry value names are case-insensitive.
        var valueExisted = keyExisted && registry.GetValueNames(keyPath)
            .Any(name => string.Equals(name, valueName, StringComparison.OrdinalIgnoreCase));
        // A missing value stays null so OriginalValue is null and rollback can delete rather than
        // restore.
        var before = valueExisted ? registry.GetValue(keyPath, valueName) : null;

        return new RollbackEntry
        {
            SessionId = sessionId,
            Kind = RollbackKind.Registry,
            Target = keyPath,
            Name = valueName,
            ValueKind = KindOf(valueExisted ? before : newValue),
            ExistedBefore = valueExisted,
            OriginalValue = valueExisted ? Serialize(before) : null,
            NewValue = Serialize(newValue),
            KeyCreated = !keyExisted
        };
    }

    /// <summary>Nombre del RegistryValueKind asociado al tipo del valor.</summary>
    public static string KindOf(object? value) =>
        value switch
        {
            int => "DWord",
            long => "QWord",
            string[] => "MultiString",
            byte[] => "Binary",
            _ => "String"
        };

    /// <summary>Representación textual reversible del valor (estilo .reg simplificado).</summary>
    public static string? Serialize(object? value) =>
        value switch
        {
            null => null,
            string[] values => string.Join('\0', values),
            byte[] bytes => Convert.ToBase64String(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

    /// <summary>Reconstruye un valor .NET a partir de su representación persistida y tipo.</summary>
    public static object? Deserialize(string kind, string? text)
    {
        // Null text becomes empty, which parses to an empty string or empty byte array but throws
        // for DWord and QWord.
        var source = text ?? string.Empty;
        return kind switch
        {
            "DWord" => int.Parse(source, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "QWord" => long.Parse(source, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "MultiString" => source.Split('\0'),
            "Binary" => Convert.FromBase64String(source),
            _ => source
        };
    }
}
