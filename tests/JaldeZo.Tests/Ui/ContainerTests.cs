/*
 * Builds the shared service collection with strict provider options and resolves every registered
 * service type. It also builds the desktop bootstrapper's provider, so a missing or invalid
 * registration fails the test at build time.
 */
using JaldeZo.Ui.Bootstrap;
using JaldeZo.Ui.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Tests.Ui;

public sealed class ContainerTests
{
    [Fact]
    public void ServiceContainer_ValidatesStrictly_AndResolvesEveryService()
    {
        var services = new ServiceCollection();
        services.AddJaldeZoServices();
        // The console path brings its own logger; the desktop one comes with the UI services.
        services.AddSingleton<IAppLogger, NullAppLogger>();

        // StrictOptions makes the build itself validate the registrations, so an unresolvable
        // dependency throws here rather than at first use.
        using var provider = services.BuildServiceProvider(ServiceRegistration.StrictOptions);

        // This walks every descriptor, so a type registered twice is resolved twice.
        Assert.All(services, d => Assert.NotNull(provider.GetRequiredService(d.ServiceType)));
    }

    [Fact]
    public void DesktopContainer_ValidatesEveryRegistrationOnBuild()
    {
        // The callback adds the logger before the bootstrapper builds and validates its provider.
        using var provider = AppBootstrapper.BuildServiceProvider(s => s.AddSingleton<IAppLogger, NullAppLogger>());
        Assert.NotNull(provider);
    }
}
