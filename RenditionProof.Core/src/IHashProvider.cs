namespace RenditionProof.Core;

/// <summary>
/// Hashes assets and checks that a source did not change after it was hashed.
/// </summary>
public interface IHashProvider
{
    Task<string> GetSha256Async(AssetRecord asset, CancellationToken cancellationToken);

    Task EnsureSourceUnchangedAsync(AssetRecord asset, CancellationToken cancellationToken);

    Task FlushAsync(CancellationToken cancellationToken);
}
