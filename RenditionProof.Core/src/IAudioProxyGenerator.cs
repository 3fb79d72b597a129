/*
 * Contract that produces an audio proxy result for one asset, with cancellation support.
 */
namespace RenditionProof.Core;

public interface IAudioProxyGenerator
{
    Task<AudioProxyResult> GenerateAsync(AssetRecord asset, CancellationToken cancellationToken);
}
