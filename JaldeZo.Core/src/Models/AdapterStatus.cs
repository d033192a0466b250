namespace JaldeZo.Core.Models;

/// <summary>
/// Operational status of a network adapter.
/// </summary>
public enum AdapterStatus
{
    /// <summary>
    /// Up is 0, so a default-initialized value reads as Up rather than Unknown.
    /// </summary>
    Up = 0,
    Down = 1,
    Disabled = 2,
    Unknown = 3
}
