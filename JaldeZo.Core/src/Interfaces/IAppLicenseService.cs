/*
 * Contract for license handling: asynchronously read the current license, activate one from a key
 * string, and ask whether a given ProFeature is unlocked, plus a synchronous call returning a
 * hardware fingerprint string.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IAppLicenseService
{
    System.Threading.Tasks.Task<JaldeZo.Core.Models.AppLicenseInfo> GetCurrentLicenseAsync(
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<JaldeZo.Core.Models.LicenseActivationResult> ActivateLicenseAsync(
        string licenseKey,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<bool> IsFeatureUnlockedAsync(
        JaldeZo.Core.Models.ProFeature feature,
        System.Threading.CancellationToken cancellationToken = default);

    string GetHardwareFingerprint();
}
