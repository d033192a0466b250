namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Windows 11 privacy/telemetry/ads/debloat service.
/// </summary>
public interface IWin11DebloatService
{
    /// <summary>Returns debloat items with their current state.</summary>
    Task<IReadOnlyList<DebloatItem>> GetDebloatItemsAsync(CancellationToken cancellationToken = default);

    /// <summary>Gets debloat items for a specific profile.</summary>
    Task<IReadOnlyList<DebloatItem>> GetProfileItemsAsync(DebloatProfile profile, CancellationToken cancellationToken = default);

    /// <summary>Applies the recommended state to the selected items only.</summary>
    Task<DebloatOperationResult> ApplyDebloatItemsAsync(IEnumerable<string> itemKeys, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies whatever each selected item's current checkbox state says it should be — "On"
    /// writes the item's hardening value and "Off" reverts it — dispatching per item in one pass.
    /// </summary>
    Task<DebloatOperationResult> ApplySelectedDebloatItemsAsync(IEnumerable<string> itemKeys, CancellationToken cancellationToken = default);

    /// <summary>Restores Windows defaults for the selected items only.</summary>
    Task<DebloatOperationResult> RestoreDebloatItemsAsync(IEnumerable<string> itemKeys, CancellationToken cancellationToken = default);

    /// <summary>Applies all changes for a specific profile.</summary>
    Task<DebloatOperationResult> ApplyProfileAsync(DebloatProfile profile, CancellationToken cancellationToken = default);

    /// <summary>Scans for installed bundled Microsoft apps.</summary>
    Task<IReadOnlyList<string>> ScanInstalledBloatwareAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes bundled Microsoft apps whose package name matches the given pattern.</summary>
    Task<bool> RemoveBloatwareAppAsync(string packagePattern, CancellationToken cancellationToken = default);
}
