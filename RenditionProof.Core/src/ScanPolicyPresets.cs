namespace RenditionProof.Core;

/// <summary>
/// Built-in scan policies, each made from the default expectations with some checks switched on.
/// </summary>
public static class ScanPolicyPresets
{
    public static IReadOnlyList<ScanPolicyPreset> All { get; } =
    [
        new("standard-delivery", "Standard delivery", "Default duration tolerance and stream checks; audio quality and voice activity checks off."),
        new("audio-quality", "Audio quality", "Standard delivery plus silence, clipping and channel balance checks on the decoded audio."),
        new("speech-timing", "Speech timing", "Audio quality plus voice activity timing compared with the master.")
    ];

    /// <summary>
    /// A fresh instance on every call, so the caller may change it. Ids compare ordinally; an
    /// unknown id is an ArgumentException.
    /// </summary>
    public static ProjectExpectations CreateExpectations(string presetId)
    {
        var expectations = new ProjectExpectations();
        switch (presetId)
        {
            case "standard-delivery":
                break;
            case "audio-quality":
                expectations.AudioQuality.Enabled = true;
                break;
            case "speech-timing":
                expectations.AudioQuality.Enabled = true;
                expectations.VoiceActivity.Enabled = true;
                break;
            default:
                throw new ArgumentException($"Unknown scan policy preset '{presetId}'.", nameof(presetId));
        }

        return expectations;
    }
}
