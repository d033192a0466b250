namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Fusiona comandos en un autoexec.cfg: una línea con el mismo comando (primera palabra) se
/// sustituye y las demás se añaden al final, así aplicar dos veces no duplica nada.
/// </summary>
internal static class AutoexecBlock
{
    /// <summary>Texto resultante de fusionar <paramref name="lines"/> en <paramref name="existing"/>.</summary>
    public static string Apply(string existing, IReadOnlyList<string> lines)
    {
        string result = existing;
        foreach (var line in lines)
        {
            string command = CommandOf(line);
            var pattern = LineConfigEditor.KeyLine(System.Text.RegularExpressions.Regex.Escape(command), @"(?=\s|$)");
            result = LineConfigEditor.Upsert(result, pattern, _ => line, line);
        }

        return result;
    }

    private static string CommandOf(string line)
    {
        var trimmed = line.Trim();
        int space = trimmed.IndexOfAny([' ', '\t']);
        return space < 0 ? trimmed : trimmed[..space];
    }
}
