/*
 * Registers the display and peripheral telemetry services in dependency injection, each as a
 * singleton together with its Win32 native sources. AddHardwareTelemetryServices calls both and
 * returns the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Hardware;

/// <summary>Registro DI de la telemetría de pantalla y periféricos.</summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDisplayTelemetryService(this IServiceCollection services)
    {
        services.AddSingleton<IDisplayNativeSource, Win32DisplayNativeSource>();
        services.AddSingleton<IDisplayTelemetryService, DisplayTelemetryService>();
        return services;
    }

    public static IServiceCollection AddPeripheralMonitorService(this IServiceCollection services)
    {
        services.AddSingleton<IKeyboardNativeSource, Win32KeyboardNativeSource>();
        services.AddSingleton<IXInputNativeSource, Win32XInputNativeSource>();
        services.AddSingleton<IPeripheralMonitorService, PeripheralMonitorService>();
        return services;
    }

    public static IServiceCollection AddHardwareTelemetryServices(this IServiceCollection services)
    {
        // Calling this together with either single method registers the same types again.
        AddDisplayTelemetryService(services);
        AddPeripheralMonitorService(services);
        return services;
    }
}
