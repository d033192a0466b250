using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Perfiles de optimización armados con los servicios y valores de registro que ya documenta el
/// catálogo de debloat; solo Productividad / Estudio lleva ajustes. Las claves del registro son
/// <c>ruta\nombreDeValor</c> y el valor es texto que interpreta <see cref="ProfileRegistryValue"/>.
/// </summary>
public sealed class ProfileFactory : IProfileFactory
{
    /// <inheritdoc />
    public OptimizationProfile CreateProfile(ProfileType profileType) => profileType switch
    {
        ProfileType.Productivity => new OptimizationProfile
        {
            Name = "Productividad / Estudio", Type = profileType,
            Description = "Silencio térmico y memoria: plan equilibrado sin turbo y menos servicios en segundo plano.",
            ServiceActions = Services(ServiceActionType.SetManual, "services.maps_broker", "services.retail_demo", "services.wmp_network", "services.mixed_reality"),
            RegistryTweaks = Registry("telemetry.advertising_id"),
            PowerPlan = new PowerPlanSettings("Equilibrado", PowerSchemes.Balanced.ToString("D"), 5, 99, false, false, null),
        },
        // Only Productivity has a caller (the Boost tab's study mode); the other types stay empty.
        _ => new OptimizationProfile { Name = profileType.ToString(), Type = profileType, Description = "Perfil vacío para completar a mano." },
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
