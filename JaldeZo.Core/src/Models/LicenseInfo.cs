/*
 * Immutable license record: name, type and activation status are required; key and license id may
 * be null.
 */
namespace JaldeZo.Core.Models;

public record LicenseInfo
{
    public required string ProductName { get; init; }
    public string? ProductKey { get; init; }
    public string? DigitalLicenseId { get; init; }
    public required LicenseType Type { get; init; }
    public required ActivationStatus ActivationStatus { get; init; }
}
