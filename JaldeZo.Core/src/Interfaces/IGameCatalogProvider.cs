/*
 * Contract returning discovered game manifests as a read-only dictionary keyed by string.
 */
namespace JaldeZo.Core.Interfaces;

public interface IGameCatalogProvider
{
    Task<IReadOnlyDictionary<string, GameManifestInfo>> DiscoverGameManifestsAsync(CancellationToken cancellationToken = default);
}
