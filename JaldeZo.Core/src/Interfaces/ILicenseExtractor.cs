using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Licensing/product-key extraction from local system state.
/// </summary>
public interface ILicenseExtractor
{
    /// <summary>Parses `slmgr /dli` stdout into a structured <see cref="LicenseInfo"/>.</summary>
    LicenseInfo ParseSlmgrOutput(string slmgrOutput);

    /// <summary>Parses `ospp.vbs /dstatus` stdout into zero or more per-product licenses.</summary>
    IReadOnlyList<LicenseInfo> ParseOfficeOsppOutput(string osppOutput);

    /// <summary>Reads the digital product id from the registry and decodes the key.</summary>
    LicenseInfo ExtractFromRegistry(IRegistryAccessor registry);

    /// <summary>
    /// Decodes a DigitalProductId byte array into the canonical 29-character product key
    /// (5 groups × 5 characters). Returns null when the data is malformed.
    /// </summary>
    string? DecodeDigitalProductId(byte[] digitalProductId);

    /// <summary>
    /// Orchestrates the full scan over the licensing tools and the registry.
    /// </summary>
    Task<IReadOnlyList<LicenseInfo>> ExtractAllLicensesAsync(
        IProcessRunner processRunner,
        IRegistryAccessor? registry = null,
        CancellationToken cancellationToken = default);
}
