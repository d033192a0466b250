using JaldeZo.Services.Optimizer.Tweaks.Catalog;
using JaldeZo.Ui.Optimize;

namespace JaldeZo.Tests.Optimizer;

public sealed class TweakCatalogTests
{
    [Fact]
    public void EveryCatalogTweakFallsInASectionTheOptimizeHubShows()
    {
        Assert.NotEmpty(TweakCatalog.Default.All);
        Assert.All(TweakCatalog.Default.All, t => Assert.Contains(t.Category, OptimizeText.CategoryOrder));
    }
}
