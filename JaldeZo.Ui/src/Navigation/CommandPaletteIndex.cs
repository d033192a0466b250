using System.Globalization;
using System.Text;

namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Índice de búsqueda de la paleta de comandos (Ctrl+K) sobre las entradas del panel: título,
/// palabras clave y sección, por comienzo de palabra y sin distinguir mayúsculas ni tildes.
/// </summary>
public sealed class CommandPaletteIndex
{
    private readonly IReadOnlyList<(CommandPaletteResult Result, string Title, string[] TitleWords, string[] OtherWords)> _entries;

    public CommandPaletteIndex(IReadOnlyList<NavItem> items, Func<string, string> sectionTitle)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(sectionTitle);
        _entries = items
            .Select(item =>
            {
                var section = sectionTitle(item.SectionId);
                var title = Normalize(item.Title);
                return (new CommandPaletteResult(item, section), title, Words(title),
                    Words(Normalize(string.Join(' ', item.SearchKeywords.Append(section)))));
            })
            .ToList();
        All = _entries.Select(e => e.Result).ToList();
    }

    /// <summary>Todas las entradas, en el orden del panel.</summary>
    public IReadOnlyList<CommandPaletteResult> All { get; }

    /// <summary>
    /// Entradas en las que cada palabra de la consulta empieza alguna palabra del título, de las
    /// palabras clave o de la sección: primero las que el título empieza por la consulta, luego
    /// las que la tienen toda en el título y al final las que coinciden por palabra clave o sección.
    /// </summary>
    public IReadOnlyList<CommandPaletteResult> Search(string query)
    {
        var words = Words(Normalize(query ?? string.Empty));
        if (words.Length == 0)
        {
            return All;
        }

        return _entries
            .Where(e => words.All(w => StartsAny(e.TitleWords, w) || StartsAny(e.OtherWords, w)))
            .OrderBy(e => e.Title.StartsWith(words[0], StringComparison.Ordinal) ? 0
                : words.All(w => StartsAny(e.TitleWords, w)) ? 1 : 2)
            .Select(e => e.Result)
            .ToList();
    }

    private static bool StartsAny(string[] words, string prefix) =>
        words.Any(w => w.StartsWith(prefix, StringComparison.Ordinal));

    private static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }
}
