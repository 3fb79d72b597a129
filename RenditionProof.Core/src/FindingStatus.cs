/*
 * Finding status values: pass, warning, fail, and unknown as the last member.
 */
namespace RenditionProof.Core;

public enum FindingStatus
{
    Pass = 0,
    Warning = 1,
    Fail = 2,
    Unknown = 3
}
