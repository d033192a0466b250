using System.Globalization;
using System.Text;

namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Índice de búsqueda de la paleta de comandos (Ctrl+K) sobre las entradas del panel: título,
/// palabras clave y sección, sin distinguir mayúsculas ni tildes.
/// </summary>
public sealed class CommandPaletteIndex
{
    private readonly IReadOnlyList<(CommandPaletteResult Result, string Title, string Keywords)> _entries;

    public CommandPaletteIndex(IReadOnlyList<NavItem> items, Func<string, string> sectionTitle)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(sectionTitle);
        _entries = items
            .Select(item =>
            {
                var section = sectionTitle(item.SectionId);
                return (new CommandPaletteResult(item, section),
                    Normalize(item.Title),
                    Normalize(string.Join(' ', item.SearchKeywords.Append(section))));
            })
            .ToList();
        All = _entries.Select(e => e.Result).ToList();
    }

    /// <summary>Todas las entradas, en el orden del panel.</summary>
    public IReadOnlyList<CommandPaletteResult> All { get; }

    /// <summary>
    /// Entradas en las que aparece cada palabra de la consulta: primero las que empiezan por
    /// ella en el título, luego las que la contienen en el título y al final las que solo
    /// coinciden por palabra clave o sección.
    /// </summary>
    public IReadOnlyList<CommandPaletteResult> Search(string query)
    {
        var words = Normalize(query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return All;
        }

        return _entries
            .Where(e => words.All(w => e.Title.Contains(w, StringComparison.Ordinal) || e.Keywords.Contains(w, StringComparison.Ordinal)))
            .OrderBy(e => e.Title.StartsWith(words[0], StringComparison.Ordinal) ? 0
                : words.All(w => e.Title.Contains(w, StringComparison.Ordinal)) ? 1 : 2)
            .Select(e => e.Result)
            .ToList();
    }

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
