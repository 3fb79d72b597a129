/*
 * Result of a single doctor check: pass, warning, fail or skipped.
 */
namespace RenditionProof.Core;

public enum DoctorCheckStatus
{
    Pass = 0,
    Warning = 1,
    Fail = 2,
    Skipped = 3
}
