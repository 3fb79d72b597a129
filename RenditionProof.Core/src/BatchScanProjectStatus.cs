/*
 * Outcome of one project in a batch scan: completed, findings failed, or input error.
 */
namespace RenditionProof.Core;

public enum BatchScanProjectStatus
{
    Completed = 0,
    FindingsFailed = 1,
    InputError = 2
}
