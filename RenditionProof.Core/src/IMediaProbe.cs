/*
 * Contract that probes the media file at a path and returns its probe result.
 */
namespace RenditionProof.Core;

public interface IMediaProbe
{
    Task<ProbeResult> ProbeAsync(string path, CancellationToken cancellationToken);
}
