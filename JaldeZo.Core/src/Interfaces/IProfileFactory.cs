/*
 * Builds an OptimizationProfile for one ProfileType, or the full set.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IProfileFactory
{
    OptimizationProfile CreateProfile(ProfileType profileType);
    IReadOnlyList<OptimizationProfile> CreateAllProfiles();
}
