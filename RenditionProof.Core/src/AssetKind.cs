/*
 * Classifies an asset as video, audio or subtitle, with zero reserved for unknown.
 */
namespace RenditionProof.Core;

public enum AssetKind
{
    Unknown = 0,
    Video = 1,
    Audio = 2,
    Subtitle = 3
}
