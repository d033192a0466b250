using System.Text;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Edita archivos INI como texto: cambia o añade claves dentro de una sección y conserva el
/// resto de líneas, comentarios y saltos de línea tal cual.
/// </summary>
public static class IniTextEditor
{
    /// <summary>El salto de línea que ya usa el archivo; CRLF si no tiene ninguno.</summary>
    public static string DetectNewLine(string content)
    {
        int lf = content.IndexOf('\n');
        return lf > 0 && content[lf - 1] == '\r' ? "\r\n"
            : lf >= 0 ? "\n"
            : "\r\n";
    }

    /// <summary>
    /// Fija cada clave de <paramref name="values"/> en <c>[section]</c> (sin distinguir mayúsculas):
    /// sustituye el valor de la línea existente o añade la clave al final de la sección, que se
    /// crea si falta. <paramref name="applied"/> cuenta las claves fijadas.
    /// </summary>
    public static string SetSectionValues(string content, string section, IReadOnlyDictionary<string, string> values, out int applied)
    {
        string eol = DetectNewLine(content);
        var lines = content.Length == 0 ? new List<string>() : content.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        bool trailingNewLine = content.EndsWith('\n');
        if (trailingNewLine)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        int start = lines.FindIndex(l => IsHeader(l, section));
        if (start < 0)
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add($"[{section}]");
            start = lines.Count - 1;
        }

        int end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith('['))
        {
            end++;
        }

        // New keys go after the last non-blank line of the section.
        int insertAt = end;
        while (insertAt > start + 1 && lines[insertAt - 1].Trim().Length == 0)
        {
            insertAt--;
        }

        applied = 0;
        foreach (var (key, value) in values)
        {
            int found = -1;
            for (int i = start + 1; i < insertAt; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && string.Equals(lines[i][..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    found = i;
                    break;
                }
            }

            if (found >= 0)
            {
                lines[found] = lines[found][..(lines[found].IndexOf('=') + 1)] + value;
            }
            else
            {
                lines.Insert(insertAt++, $"{key}={value}");
            }

            applied++;
        }

        var builder = new StringBuilder(string.Join(eol, lines));
        if (trailingNewLine || content.Length == 0)
        {
            builder.Append(eol);
        }

        return builder.ToString();
    }

    private static bool IsHeader(string line, string section)
    {
        var trimmed = line.Trim();
        return trimmed.StartsWith('[') && trimmed.EndsWith(']')
            && string.Equals(trimmed[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
    }
}
