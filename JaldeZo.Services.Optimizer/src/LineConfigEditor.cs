using System.Text;
using System.Text.RegularExpressions;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Edita configs de líneas "clave regla valor" (cfg, ini, conf, toml) preservando el resto de líneas.
/// La expresión regular acota los saltos de línea, por lo que los reemplazos
/// nunca cruzan a otra línea.
/// </summary>
public static class LineConfigEditor
{
    /// <summary>Sustituye las coincidencias o, si no existe ninguna, añade la línea nueva al final.</summary>
    public static string Upsert(
        string content,
        Regex lineRegex,
        MatchEvaluator evaluator,
        string newLine) =>
        lineRegex.IsMatch(content) ? lineRegex.Replace(content, evaluator) : Append(content, newLine);

    public static string Append(string content, string line)
    {
        string eol = IniTextEditor.DetectNewLine(content);
        // A missing final line break is added first, so the new line never joins the last existing
        // line.
        StringBuilder builder = new(content);
        if (content.Length > 0 && !content.EndsWith('\n') && !content.EndsWith('\r'))
        {
            builder.Append(eol);
        }

        // The appended line always ends with the same line ending the file already uses.
        return builder.Append(line).Append(eol).ToString();
    }

    /// <summary>
    /// Construye una expresión que localiza la línea de una clave: <c>prefix valor</c>.
    /// Captura el prefijo (indentación + clave + separador) y el valor hasta el final de la línea.
    /// </summary>
    public static Regex KeyLine(string keyPattern, string separatorPattern) =>
        new($"^(?<prefix>[ \\t]*{keyPattern}{separatorPattern})(?<value>[^\\r\\n]*)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
