using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Perfiles de optimización armados con los servicios y valores de registro que ya documenta el
/// catálogo de debloat. Las claves del registro son <c>ruta\nombreDeValor</c> y el valor es texto
/// que interpreta <see cref="ProfileRegistryValue"/>.
/// </summary>
public sealed class ProfileFactory : IProfileFactory
{
    /// <inheritdoc />
    public OptimizationProfile CreateProfile(ProfileType profileType) => profileType switch
    {
        ProfileType.Gaming => new OptimizationProfile
        {
            Name = "Gaming", Type = profileType,
            Description = "Máximo rendimiento para jugar: plan de Máximo rendimiento y sin algoritmo de Nagle.",
            ServiceActions = Services(ServiceActionType.SetManual, "services.maps_broker", "services.retail_demo", "services.wmp_network"),
            PowerPlan = new PowerPlanSettings("Máximo rendimiento", PowerSchemes.Ultimate.ToString("D"), null, null, false, false, null),
            NetworkTweaks = new NetworkTweaks(true, false, 1, false, true),
        },
        ProfileType.Productivity => new OptimizationProfile
        {
            Name = "Productividad / Estudio", Type = profileType,
            Description = "Silencio térmico y memoria: plan equilibrado sin turbo y menos servicios en segundo plano.",
            ServiceActions = Services(ServiceActionType.SetManual, "services.maps_broker", "services.retail_demo", "services.wmp_network", "services.mixed_reality"),
            RegistryTweaks = Registry("telemetry.advertising_id"),
            PowerPlan = new PowerPlanSettings("Equilibrado", PowerSchemes.Balanced.ToString("D"), 5, 99, false, false, null),
        },
        ProfileType.LowResources => new OptimizationProfile
        {
            Name = "Pocos recursos", Type = profileType,
            Description = "Equipos modestos: menos servicios en segundo plano.",
            ServiceActions = Services(ServiceActionType.SetManual, "services.maps_broker", "services.retail_demo", "services.wmp_network",
                "services.tablet_input", "services.sensor_svc", "services.aj_router"),
        },
        ProfileType.PreFormatDiagnostic => new OptimizationProfile
        {
            Name = "Diagnóstico previo a formatear", Type = profileType,
            Description = "Solo revisa el estado del sistema; no cambia nada.",
        },
        ProfileType.MaxPrivacy => new OptimizationProfile
        {
            Name = "Privacidad máxima", Type = profileType,
            Description = "Sin telemetría, ubicación, identificador de publicidad ni Copilot.",
            ServiceActions = Services(ServiceActionType.Disable, "services.dmwappush", "services.wer_svc", "services.remote_registry"),
            RegistryTweaks = Registry("telemetry.location_sensor", "telemetry.advertising_id", "telemetry.ceip_tasks", "ai.copilot_button", "ai.windows_recall"),
            ScheduledTasksToDisable = DebloatTweakTables.CeipTasks,
        },
        _ => new OptimizationProfile { Name = "Personalizado", Type = ProfileType.Custom, Description = "Perfil vacío para completar a mano." },
    };

    /// <inheritdoc />
    public IReadOnlyList<OptimizationProfile> CreateAllProfiles() =>
        Enum.GetValues<ProfileType>().Select(CreateProfile).ToList();

    private static List<ServiceAction> Services(ServiceActionType action, params string[] keys) =>
        keys.Select(k => DebloatCatalogServices.Items.First(i => i.Key == k))
            .Select(i => new ServiceAction(DebloatTweakTables.ServiceKeyToServiceName[i.Key], action, i.Recommendation ?? i.Name))
            .ToList();

    private static Dictionary<string, string> Registry(params string[] keys) =>
        keys.SelectMany(k => DebloatTweakTables.RegistryTweaks[k])
            .ToDictionary(c => c.Key + "\\" + c.Name, c => Convert.ToString(c.ApplyValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
}
