using JaldeZo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Services.Optimizer;

/// <summary>Registro DI de Super Boost Gamer.</summary>
public static class OptimizerServiceCollectionExtensions
{
    /// <summary>
    /// Registra el orquestador con su archivo de estado (para revertir tras un cierre inesperado)
    /// y el acceso al proceso del juego acelerado.
    /// </summary>
    public static IServiceCollection AddSuperBoostGamerOrchestrator(this IServiceCollection services)
    {
        services.AddSingleton<ISuperBoostStateStore, SuperBoostStateFile>();
        services.AddSingleton<IBoostedProcessGateway, WindowsBoostedProcessGateway>();
        services.AddSingleton<ISuperBoostGamerOrchestrator, SuperBoostGamerOrchestrator>();
        return services;
    }
}
