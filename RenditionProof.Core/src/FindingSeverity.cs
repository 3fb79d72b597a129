/*
 * Finding severity levels, numbered in ascending order from Info (0) to Critical (4).
 */
namespace RenditionProof.Core;

public enum FindingSeverity
{
    Info = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}
