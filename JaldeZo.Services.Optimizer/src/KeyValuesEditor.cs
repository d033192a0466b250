using System.Text.RegularExpressions;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Edita el formato KeyValues de Valve (*.vdf anidado, localconfig.vdf, loginusers.vdf) preservando el
/// resto del documento. El parser real de Valve es el cliente de Steam, así que se editan valores hoja
/// en vez de modelar el vdf completo.
/// </summary>
public static class KeyValuesEditor
{
    /// <summary>
    /// Aplica cada par <c>"clave" "valor"</c>: reemplaza las hojas con esa clave, o la
    /// inserta dentro del último bloque si no existe.
    /// </summary>
    public static string Apply(
        string content,
        IEnumerable<KeyValuePair<string, string>> tweaks,
        out int applied)
    {
        applied = 0;
        string text = content;
        string eol = IniTextEditor.DetectNewLine(content);
        foreach (KeyValuePair<string, string> tweak in tweaks)
        {
            // The key is regex-escaped, but it must be a quoted key followed directly by a quoted
            // string, so keys that open a { block never match.
            Regex leaf = new(
                $"\"{Regex.Escape(tweak.Key)}\"\\s+\"(?:[^\"\\\\]|\\\\.)*\"",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The key and value are written as given, without escaping, and separated by two tabs.
            string pair = $"\"{tweak.Key}\"\t\t\"{tweak.Value}\"";

            if (leaf.IsMatch(text))
            {
                // Every leaf with this key is replaced, in every block, not only the first one.
                text = leaf.Replace(text, _ => pair);
            }
            else
            {
                text = Insert(text, pair, eol);
            }
            // The count goes up for each tweak, whether it replaced a value or inserted one.
            applied++;
        }

        return text;
    }

    /// <summary>
    /// Inserta el par como última línea antes del último cierre <c>}</c> del documento.
    /// Sin bloques, lo añade al final.
    /// </summary>
    private static string Insert(string content, string pair, string eol)
    {
        // The last } usually closes the outermost block, so a new pair lands at the end of the
        // root block.
        int brace = content.LastIndexOf('}');
        if (brace >= 0 && content.Contains('{'))
        {
            // A line break is added first when the brace shares a line with other text, so the
            // pair is on a line of its own.
            string before = brace > 0 && content[brace - 1] != '\n' ? eol : string.Empty;
            return content.Insert(brace, $"{before}\t{pair}{eol}");
        }

        return LineConfigEditor.Append(content, pair);
    }
}
