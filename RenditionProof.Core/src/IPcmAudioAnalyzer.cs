/*
 * Contract that analyses a PCM wave file against audio quality expectations and returns an
 * analysis record.
 */
namespace RenditionProof.Core;

public interface IPcmAudioAnalyzer
{
    Task<AudioAnalysisRecord> AnalyzeAsync(
        string pcmWavePath,
        AudioQualityExpectations expectations,
        CancellationToken cancellationToken);
}
