using Microsoft.Win32;
using System.Globalization;

namespace JaldeZo.Core.Models;

/// <summary>
/// Resultado de un paso del Optimizador Super Boost, con el error si el paso falló.
/// </summary>
public sealed record SuperBoostStepResult(string Step, bool Success, string? Error = null);

/// <summary>
/// Informe de reversión del Optimizador Super Boost. Registra qué pasos se
/// revertieron correctamente y cuáles fallaron.
/// </summary>
public sealed record SuperBoostRollbackReport(IReadOnlyList<SuperBoostStepResult> Steps)
{
    /// <summary>True cuando todos los pasos de reversión se completaron correctamente.</summary>
    public bool IsComplete => Steps.All(s => s.Success);

    /// <summary>Número de pasos de reversión que fallaron.</summary>
    public int FailedCount => Steps.Count(s => !s.Success);

    /// <summary>
    /// Resumen legible del informe. Si falta algún paso por restaurar, informa
    /// explícitamente que la reversión quedó incompleta.
    /// </summary>
    public string Summary => IsComplete
        ? $"Reversion completa ({Steps.Count} pasos)."
        : $"Reversion parcial: {FailedCount} de {Steps.Count} pasos fallaron (" +
          string.Join("; ", Steps.Where(s => !s.Success).Select(s => $"{s.Step}: {s.Error}")) + ").";
}

/// <summary>
/// Estado original de un valor del registro tocado por el Optimizador Super Boost.
/// Conserva el tipo real del valor (para poder restaurarlo exactamente) y si el
/// valor existía bajo su clave.
/// </summary>
public sealed record SuperBoostRegistryTweakState(
    string KeyPath,
    string ValueName,
    bool Existed,
    string? ValueKind,
    string? SerializedValue)
{
    /// <summary>
    /// Serializa el valor y su tipo RegistryValueKind en un modelo reversible sin
    /// pérdida (int→DWORD, long→QWORD, string→SZ, string[]→MULTI_SZ, byte[]→BINARY).
    /// Si el valor no existía (Existed=false) no se serializa nada.
    /// </summary>
    public static SuperBoostRegistryTweakState Capture(string keyPath, string valueName, bool existed, object? value, RegistryValueKind? kind)
    {
        // A value that existed but read back as null is recorded as absent, so a restore deletes
        // it rather than writing an empty value.
        if (!existed || value is null)
        {
            return new SuperBoostRegistryTweakState(keyPath, valueName, false, null, null);
        }

        // The kind reported by the registry takes precedence; it is inferred from the CLR type
        // only when the caller passes none.
        return new SuperBoostRegistryTweakState(
            keyPath,
            valueName,
            true,
            kind?.ToString() ?? InferKindName(value),
            Serialize(value));
    }

    /// <summary>Reconstruye el valor original (int/long/string/string[]/byte[]), o null si no existía.</summary>
    public object? ToValue()
    {
        // Absent values give null, which callers can take as "delete on restore" rather than
        // "write null".
        if (!Existed || SerializedValue is null)
        {
            return null;
        }

        return Deserialize(SerializedValue);
    }

    /// <summary>Tipo de registro original conocido, o null si no existía o era desconocido.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public RegistryValueKind? ToKind()
    {
        // The kind is stored as the enum name, so a name that no longer parses yields null instead
        // of throwing.
        if (Existed && ValueKind is not null && Enum.TryParse<RegistryValueKind>(ValueKind, out var kind))
        {
            return kind;
        }

        return null;
    }

    /// <summary>
    /// Any unrecognised type falls back to String, which matches the string fallback in Serialize.
    /// </summary>
    private static string InferKindName(object value) => value switch
    {
        int => nameof(RegistryValueKind.DWord),
        long => nameof(RegistryValueKind.QWord),
        string[] => nameof(RegistryValueKind.MultiString),
        byte[] => nameof(RegistryValueKind.Binary),
        _ => nameof(RegistryValueKind.String),
    };

    /// <summary>
    /// Each payload carries a one-letter prefix and a colon so Deserialize can rebuild the same CLR
    /// type; numbers use the invariant culture so the text round-trips on any locale.
    /// </summary>
    private static string? Serialize(object value) => value switch
    {
        int i => "i:" + i.ToString(CultureInfo.InvariantCulture),
        long l => "l:" + l.ToString(CultureInfo.InvariantCulture),
        string[] arr => "m:" + string.Join('\0', arr),
        byte[] bytes => "b:" + Convert.ToBase64String(bytes),
        _ => "s:" + Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The prefix is two characters, one letter and a colon, so the payload starts at index 2.
    /// </summary>
    private static object? Deserialize(string text)
    {
        // Text shorter than two characters has no payload and deserializes as an empty string.
        var payload = text.Length >= 2 ? text[2..] : string.Empty;
        // Anything not tagged i, l, m or b, including the "s:" prefix, comes back as its payload
        // string; a malformed number or Base64 payload throws here.
        return text.Length switch
        {
            >= 2 when text[0] == 'i' => int.Parse(payload, CultureInfo.InvariantCulture),
            >= 2 when text[0] == 'l' => long.Parse(payload, CultureInfo.InvariantCulture),
            >= 2 when text[0] == 'm' => payload.Split('\0'),
            >= 2 when text[0] == 'b' => Convert.FromBase64String(payload),
            _ => payload,
        };
    }
}
