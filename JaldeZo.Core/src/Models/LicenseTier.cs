namespace JaldeZo.Core.Models;

/// <summary>
/// Commercial license tier granted by a signed license payload.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Standard is 0, so an unset tier reads as the lowest tier.
    /// </summary>
    Standard = 0,
    Pro = 1,
    Enterprise = 2,
    Free = 3,
    Monthly = 4,
    SemiAnnual = 5,
    Lifetime = 6,
}
