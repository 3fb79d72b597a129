/*
 * Contract that turns a source path, its locale, master flag and input kind into discovered asset
 * records.
 */
namespace RenditionProof.Core;

public interface IAssetDiscovery
{
    Task<IReadOnlyList<AssetRecord>> DiscoverAsync(
        string sourceId,
        string? locale,
        bool isMaster,
        string path,
        InputKind inputKind,
        CancellationToken cancellationToken);
}
