namespace RenditionProof.Core;

/// <summary>
/// Picks the primary media of an input: its video for a video input, its audio for an audio input,
/// and for Auto or Directory its video if it has any, else its audio.
/// </summary>
public static class AssetPairing
{
    public static List<AssetRecord> PrimaryCandidates(InputKind kind, IEnumerable<AssetRecord> assets)
    {
        var list = assets.ToList();
        var video = list.Where(asset => asset.Kind == AssetKind.Video).ToList();
        var audio = list.Where(asset => asset.Kind == AssetKind.Audio).ToList();
        return kind switch
        {
            InputKind.Video => video,
            InputKind.Audio => audio,
            _ => video.Count > 0 ? video : audio
        };
    }

    public static List<AssetRecord> MasterCandidates(ScanContext context) =>
        PrimaryCandidates(context.Project.Master.Kind, context.Assets.Where(asset => asset.IsMaster));
}
