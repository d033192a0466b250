using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Licensing;

/// <summary>
/// Una licencia en disco: el payload que firmó el emisor y la firma que lo acompaña.
///
/// Los bytes se guardan <b>tal cual viajaron</b>. La firma se calcula sobre esos bytes
/// y nada más, por eso el payload no se reserializa para comprobarla.
///
/// Formato en disco (<c>WDF2.&lt;payload URL-safe&gt;.&lt;firma URL-safe&gt;</c>), con la
/// cabecera <c>WDF2.</c> ya retirada por <see cref="LicenseTokenCodec.TryParse"/>.
/// </summary>
public sealed record LicenseToken(byte[] PayloadBytes, byte[] Signature);

/// <summary>
/// Lo que interpreta el cliente: versión, id, nivel, ligado o no al equipo, fechas
/// y destinatario opcional.
/// </summary>
public sealed record LicenseTokenPayload
{
    /// <summary>Única versión de formato que se emite y se acepta.</summary>
    public const int CurrentVersion = 2;

    [JsonPropertyName("v")]
    public int Version { get; init; } = CurrentVersion;

    /// <summary>Referencia de la licencia.</summary>
    [JsonPropertyName("lid")]
    public Guid LicenseId { get; init; }

    [JsonPropertyName("tier")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LicenseTier Tier { get; init; }

    /// <summary>Huella del equipo, 16 hex. Null = válida en cualquier equipo.</summary>
    [JsonPropertyName("hwid")]
    public string? HardwareId { get; init; }

    [JsonPropertyName("iat")]
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Null = no caduca.</summary>
    [JsonPropertyName("exp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Destinatario, si lo hay.</summary>
    [JsonPropertyName("customer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Customer { get; init; }
}

/// <summary>
/// Traduce texto de archivo a <see cref="LicenseToken"/> sin firmar nada.
///
/// Solo comprueba el envoltorio (cabecera, partes, base64 y tamaños) y, aparte, que el
/// payload sea JSON del formato v2; la firma se verifica en otro sitio. Separar parseo
/// de confianza permite probar este codec sin claves criptográficas por medio.
/// </summary>
public static class LicenseTokenCodec
{
    public const string Prefix = "WDF2.";

    /// <summary>Tope del payload decodificado.</summary>
    public const int MaxPayloadBytes = 4096;

    /// <summary>La firma mide siempre 64 bytes; cualquier otro tamaño es un token no válido.</summary>
    public const int SignatureLength = 64;

    /// <summary>Tope del texto entero: prefijo, punto y dos partes.</summary>
    public const int MaxTokenTextLength = 8192;

    /// <summary>
    /// Quita lo que añade el transporte al pegar el texto (espacios, saltos de línea,
    /// comillas y caracteres invisibles). El cuerpo base64 sigue siendo case-sensitive.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Espacios, saltos de línea, BOM, caracteres invisibles y comillas son transporte.
        return new string(text.Where(static c => !IsIgnorable(c)).ToArray());
    }

    private static bool IsIgnorable(char c) =>
        char.IsWhiteSpace(c) ||
        c is '"' or '\'' or '\uFEFF' or '\u200B' or '\u200E' or '\u200F';

    /// <summary>
    /// Parsea el texto del archivo. Solo estructura: cabecera, dos partes en base64,
    /// tamaños y firma presente. La firma se verifica aparte.
    /// </summary>
    public static LicenseFailure TryParse(string? text, out LicenseToken? token)
    {
        token = null;
        // A cap on the raw text, applied before Normalize, so huge input is never copied. The
        // tighter 8192 limit applies after whitespace is stripped.
        if (text is not null && text.Length > 131_072)
            return LicenseFailure.PayloadTooLarge;

        var s = Normalize(text);
        if (s.Length == 0) return LicenseFailure.Empty;
        // The ordinal comparison makes the prefix case sensitive, like the body.
        if (!s.StartsWith(Prefix, StringComparison.Ordinal)) return LicenseFailure.UnsupportedFormat;
        if (s.Length > MaxTokenTextLength) return LicenseFailure.PayloadTooLarge;

        return ParseBody(s[Prefix.Length..], out token);
    }

    private static LicenseFailure ParseBody(string body, out LicenseToken? token)
    {
        token = null;
        var parts = body.Split('.');
        // Exactly one dot must separate payload and signature. An extra or missing dot is
        // Malformed.
        if (parts.Length != 2) return LicenseFailure.Malformed;

        if (!Base64Url.TryDecode(parts[0], out var payload) ||
            !Base64Url.TryDecode(parts[1], out var signature))
            return LicenseFailure.Malformed;

        if (payload.Length > MaxPayloadBytes) return LicenseFailure.PayloadTooLarge;
        // The signature length is fixed at 64 bytes, and an empty payload is rejected before any
        // JSON parsing.
        if (payload.Length == 0 || signature.Length != SignatureLength) return LicenseFailure.Malformed;

        token = new LicenseToken(payload, signature);
        return LicenseFailure.None;
    }

    /// <summary>Rearma un token en el texto que va al archivo.</summary>
    public static string Encode(byte[] payloadBytes, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(payloadBytes);
        ArgumentNullException.ThrowIfNull(signature);
        // This is the inverse of TryParse. Its output survives Normalize unchanged, because it has
        // no quotes or whitespace.
        return Prefix + Base64Url.Encode(payloadBytes) + '.' + Base64Url.Encode(signature);
    }

    /// <summary>
    /// Ajustes de lectura y escritura del payload, <b>compartidos a propósito</b> por
    /// <see cref="SerializePayload"/> y <see cref="TryReadPayload"/>.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Sin sangría ni espacios: los bytes firmados son los que viajan.
        WriteIndented = false
    };

    /// <summary>El JSON del payload, byte a byte lo que va al cuerpo del token y se firma tal cual.</summary>
    public static byte[] SerializePayload(LicenseTokenPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
    }

    /// <summary>
    /// Interpreta el payload firmado. Si devuelve un motivo que no sea
    /// <see cref="LicenseFailure.None"/> el payload no es válido.
    /// </summary>
    public static LicenseFailure TryReadPayload(byte[]? payloadBytes, out LicenseTokenPayload? payload)
    {
        payload = null;
        // Repeats the size limits from ParseBody, because callers can pass bytes that did not come
        // through TryParse.
        if (payloadBytes is null || payloadBytes.Length == 0 || payloadBytes.Length > MaxPayloadBytes)
            return LicenseFailure.Malformed;

        try
        {
            var parsed = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes, JsonOptions);
            return Classify(parsed, out payload);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException
            or ArgumentException or FormatException)
        {
            // Un payload ilegible se trata como inválido, nunca como una licencia válida.
            System.Diagnostics.Trace.TraceWarning(
                "JaldeZo licencia: payload ilegible: " + ex.Message);
            return LicenseFailure.Malformed;
        }
    }

    /// <summary>
    /// Decide el motivo de fallo de un payload recién deserializado: campos obligatorios
    /// vacíos o nivel desconocido, y después la versión del formato.
    /// </summary>
    private static LicenseFailure Classify(LicenseTokenPayload? parsed, out LicenseTokenPayload? payload)
    {
        payload = null;
        // Required fields are checked before the version. A payload missing its id or issue date
        // is Malformed, whatever version it claims.
        if (parsed is null || parsed.LicenseId == Guid.Empty ||
            parsed.IssuedAt == default ||
            !Enum.IsDefined(parsed.Tier))
            return LicenseFailure.Malformed;

        // A missing "v" keeps the default of 2, so the version check only fails when another
        // version is written explicitly.
        if (parsed.Version != LicenseTokenPayload.CurrentVersion)
            return LicenseFailure.UnsupportedVersion;

        payload = parsed;
        return LicenseFailure.None;
    }
}
