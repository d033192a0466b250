/*
 * Groups tweak rows under one category. The header is the category label followed by the row
 * count, so a category with 4 rows gets "<label> (4)".
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Optimize;

public sealed class TweakGroupViewModel
{
    public TweakGroupViewModel(TweakCategory category, IReadOnlyList<TweakRowViewModel> rows)
    {
        Category = category;
        Rows = rows;
    }

    public TweakCategory Category { get; }
    public string Title => OptimizeText.CategoryLabel(Category);
    public string Header => $"{Title} ({Rows.Count})";
    public IReadOnlyList<TweakRowViewModel> Rows { get; }
}
