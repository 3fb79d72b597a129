/*
 * Requested input type: Auto as zero, plus explicit video, audio and directory.
 */
namespace RenditionProof.Core;

public enum InputKind
{
    Auto = 0,
    Video = 1,
    Audio = 2,
    Directory = 3
}
