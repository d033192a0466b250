namespace JaldeZo.Core.Models;

/// <summary>
/// Parsed and validated license state for JaldeZo PRO editions.
/// </summary>
public record AppLicenseInfo
{
    /// <summary>License tier.</summary>
    public LicenseTier Tier { get; init; } = LicenseTier.Standard;

    /// <summary>The raw license key string.</summary>
    public string? LicenseKey { get; init; }

    /// <summary>Hardware ID that was bound to this license.</summary>
    public string? HardwareId { get; init; }

    /// <summary>When the license was activated.</summary>
    public DateTime? ActivatedDate { get; init; }

    /// <summary>Expiration date.</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Customer name or email associated with the license.</summary>
    public string? Customer { get; init; }

    /// <summary>Unique license identifier.</summary>
    public Guid? LicenseId { get; init; }

    /// <summary>Detailed failure reason for license issues. Null on success.</summary>
    public LicenseFailure? Failure { get; init; }

    /// <summary>Whether the license tier is a paid tier (Pro or Lifetime).</summary>
    public bool IsActive => Tier is LicenseTier.Pro or LicenseTier.Lifetime;

    /// <summary>
    /// User-facing status string.
    /// </summary>
    public string DisplayStatus => IsActive
        ? $"👑 JaldeZo {Tier.ToString().ToUpperInvariant()}"
        : "⚡ Modo Estándar (Free)";
}
