/*
 * Checks that the navigation catalog agrees with the container, that navigation publishes content
 * and records the active tab, and how the command palette ranks results. Navigation runs against a
 * provider that hands back one fake tab for any requested type, so only the catalog lookup and the
 * activation flow are exercised.
 */
using JaldeZo.Ui.Bootstrap;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Navigation;
using JaldeZo.Ui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Tests.Ui;

public sealed class NavigationTests
{
    [Fact]
    public void Catalog_HasUniqueItems_EachRegisteredInTheContainer()
    {
        var services = new ServiceCollection();
        services.AddJaldeZoServices();
        services.AddJaldeZoUiServices();
        // Holds the service types from both the core and the UI registrations together.
        var registered = services.Select(d => d.ServiceType).ToHashSet();

        var items = NavigationCatalog.Sections.SelectMany(s => s.Items).ToList();
        // Adding or removing a catalog item means updating this count and the palette count below.
        Assert.Equal(18, items.Count);
        Assert.Equal(items.Count, items.Select(i => i.Id).Distinct().Count());
        // Every item's view model must be registered, or navigating to it could not resolve the
        // tab.
        Assert.All(items, i => Assert.Contains(i.ViewModelType, registered));
        Assert.All(items, i => Assert.True(typeof(ITabViewModel).IsAssignableFrom(i.ViewModelType), i.Id));
        // The start item id must name a real catalog item.
        Assert.Contains(items, i => i.Id == NavigationCatalog.StartItemId);
    }

    [Fact]
    public async Task Navigate_PublishesContent_RecordsTrail_AndActivatesTheTab()
    {
        var tab = new FakeTab();
        // The provider ignores the requested type, so whichever view model "network" maps to
        // resolves to this fake.
        var navigation = new NavigationService(new SingleServiceProvider(tab), new NullAppLogger());
        NavigatedEventArgs? raised = null;
        navigation.Navigated += (_, e) => raised = e;

        await navigation.NavigateByIdAsync("network");

        Assert.Equal("network", navigation.Current?.Id);
        Assert.Same(tab, navigation.CurrentContent);
        Assert.Equal("network", raised?.Item.Id);
        Assert.Equal(1, tab.Activations);
        // ActionTrail.Shared is shared state outside the service, and navigation records the
        // active tab id there.
        Assert.Equal("network", ActionTrail.Shared.ActiveTab);

        // An unknown id is ignored without throwing, and the current item stays unchanged.
        await navigation.NavigateByIdAsync("no-existe");
        Assert.Equal("network", navigation.Current?.Id);
    }

    [Fact]
    public async Task Navigate_FailingActivation_IsLoggedNotThrown()
    {
        // Activation returns a faulted task; navigation still completes and sets the current item.
        var navigation = new NavigationService(new SingleServiceProvider(new FakeTab { Fail = true }), new NullAppLogger());
        await navigation.NavigateByIdAsync("storage");
        Assert.Equal("storage", navigation.Current?.Id);
    }

    [Fact]
    public void Palette_SearchIgnoresCaseAndAccents_RanksTitlePrefixFirst()
    {
        // The second argument looks up a section title by section id. Single throws if ids repeat.
        var index = new CommandPaletteIndex(
            NavigationCatalog.Sections.SelectMany(s => s.Items).ToList(),
            id => NavigationCatalog.Sections.Single(s => s.Id == id).Title);

        Assert.Equal(18, index.All.Count);
        // An upper-case query without the accent still finds the power item.
        Assert.Equal("power", index.Search("ENERGIA").First().Item.Id);
        // "ram" is only a keyword of Boost.
        Assert.Equal(["boost"], index.Search("ram").Select(r => r.Item.Id));
        // Titles that start with the word come first, in rail order.
        Assert.Equal(["network", "safety"], index.Search("red").Take(2).Select(r => r.Item.Id));
        // "sfc" matches exactly one item, and the result carries its section's title.
        Assert.Equal("PROTECCIÓN", index.Search("sfc").Single().SectionTitle);
        Assert.Empty(index.Search("zzz"));
        // A whitespace-only query returns the All list instance itself, not a copy.
        Assert.Same(index.All, index.Search("  "));
    }

    private sealed class FakeTab : ITabViewModel
    {
        public int Activations { get; private set; }

        public bool Fail { get; init; }

        /// <summary>
        /// Counts every activation call, including ones whose task then fails.
        /// </summary>
        public Task ActivateAsync(CancellationToken cancellationToken)
        {
            Activations++;
            // The exception goes into the returned task rather than being thrown, so it only
            // surfaces when awaited.
            return Fail ? Task.FromException(new InvalidOperationException("fallo")) : Task.CompletedTask;
        }
    }

    private sealed class SingleServiceProvider(object service) : IServiceProvider
    {
        public object? GetService(Type serviceType) => service;
    }
}
