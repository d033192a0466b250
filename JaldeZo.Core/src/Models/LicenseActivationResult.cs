namespace JaldeZo.Core.Models;

/// <summary>
/// Result of a license activation attempt. Every failure carries a
/// specific <see cref="LicenseFailure"/> code and a user-visible reason.
/// </summary>
public record LicenseActivationResult
{
    /// <summary>True when the activation succeeded.</summary>
    public bool Success { get; init; }

    /// <summary>Specific failure code. Meaningless when <see cref="Success"/> is true.</summary>
    public LicenseFailure Failure { get; init; }

    /// <summary>
    /// Human-readable reason, suitable for direct display.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>The license state after an attempted activation.</summary>
    public AppLicenseInfo License { get; init; } = new();
}
