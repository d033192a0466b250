namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Enumerates network adapters and their raw properties.
/// </summary>
public interface INetworkAdapterProvider
{
    /// <summary>
    /// Returns raw, unclassified adapter data; classification happens elsewhere.
    /// </summary>
    Task<IReadOnlyList<RawNetworkAdapterData>> GetAllAdaptersAsync(CancellationToken cancellationToken = default);
}
