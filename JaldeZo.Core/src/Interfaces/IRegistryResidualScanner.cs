namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Scans for residual registry keys left behind by applications.
/// </summary>
public interface IRegistryResidualScanner
{
    /// <summary>
    /// Scans the registry for application leftovers.
    /// </summary>
    /// <param name="appName">Application display name.</param>
    /// <param name="vendor">Publisher or technical vendor.</param>
    /// <param name="guids">List of application GUIDs.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of matching registry key paths.</returns>
    Task<IReadOnlyList<string>> ScanResidualKeysAsync(
        string appName,
        string? vendor = null,
        IEnumerable<string>? guids = null,
        CancellationToken cancellationToken = default);
}
