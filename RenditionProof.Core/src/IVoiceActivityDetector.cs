/*
 * Contract that runs voice activity detection on a PCM file and returns the result.
 */
namespace RenditionProof.Core;

public interface IVoiceActivityDetector
{
    Task<VoiceActivityResult> AnalyzeAsync(string pcmPath, CancellationToken cancellationToken);
}
