using System;

namespace JaldeZo.Core.Licensing;

/// <summary>
/// Base64 «URL safe» (alfabeto y sin relleno, según RFC&#160;4648 §5) para el cuerpo del
/// token de licencia. Es el alfabeto que se pega por chat y correo sin romperse.
/// </summary>
public static class Base64Url
{
    /// <summary>Codifica bytes sin relleno y solo con caracteres seguros en una URL.</summary>
    public static string Encode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>Decodifica texto sin relleno. Devuelve false si el texto no es válido.</summary>
    public static bool TryDecode(string? text, out byte[] data)
    {
        data = Array.Empty<byte>();
        // A length with remainder 1 mod 4 can never be valid base64. Padding and any non URL safe
        // character are also rejected.
        if (text is null || text.Length % 4 == 1 || !IsUrlSafeAlphabet(text)) return false;

        // Vuelve al alfabeto estándar y repone el relleno.
        var s = text.Replace('-', '+').Replace('_', '/');
        // Pads up to a multiple of 4. For example, 6 chars get 2 '=' to make 8, and 8 chars get
        // none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');

        // 3 bytes per 4 chars is the upper bound. The real length is taken from written.
        var buffer = new byte[s.Length / 4 * 3];
        if (!Convert.TryFromBase64String(s, buffer, out var written)) return false;
        data = buffer.AsSpan(0, written).ToArray();
        return true;
    }

    private static bool IsUrlSafeAlphabet(string text)
    {
        foreach (var c in text)
        {
            var ok = c is (>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-' or '_';
            if (!ok) return false;
        }
        return true;
    }
}
