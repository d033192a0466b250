namespace JaldeZo.Core.Models;

/// <summary>
/// Type of software license.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// Unknown is 4, not 0, so a default value reads as Retail.
    /// </summary>
    Retail = 0,
    OEM_SLP = Oem,
    KMS = Digital,
    Oem = 1,
    Volume = 2,
    Digital = 3,
    Unknown = 4
}
