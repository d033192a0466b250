using Microsoft.Extensions.DependencyInjection;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Bootstrap;

/// <summary>
/// Construye la composición raíz de la aplicación.
/// </summary>
public static class AppBootstrapper
{
    /// <summary>
    /// Construye la agrupación de servicios.
    /// <paramref name="configureOverrides"/> permite sustituir implementaciones (p. ej. en pruebas
    /// de integración) tras el registro base.
    /// </summary>
    public static ServiceProvider BuildServiceProvider(Action<IServiceCollection>? configureOverrides = null)
    {
        var services = new ServiceCollection();
        // Base services are registered first, so the overrides below replace them rather than
        // being replaced by them.
        ServiceRegistration.AddJaldeZoServices(services);
        ServiceRegistration.AddJaldeZoUiServices(services);

        // Overrides run after every base registration and before the provider is built, the only
        // point where a registration can still be swapped.
        configureOverrides?.Invoke(services);
        // StrictOptions are applied to every provider, including those with test overrides, so
        // tests build under the same validation as the real app.
        return services.BuildServiceProvider(ServiceRegistration.StrictOptions);
    }

    /// <summary>Resuelve el manejador global de excepciones desde el contenedor.</summary>
    public static GlobalExceptionHandler ResolveExceptionHandler(IServiceProvider provider) =>
        provider.GetRequiredService<GlobalExceptionHandler>();

    /// <summary>Resuelve el registro de actividad compartido con la secuencia de arranque.</summary>
    public static IAppLogger ResolveLogger(IServiceProvider provider) =>
        provider.GetRequiredService<IAppLogger>();
}
