/*
 * Stages a scan reports as it runs, from preflight and discovery through completed, failed,
 * cancelled and blocked.
 */
namespace RenditionProof.Core;

public enum ScanProgressStage
{
    Preflight = 0,
    Discovery = 1,
    Analysis = 2,
    Publishing = 3,
    Cancelling = 4,
    Completed = 5,
    Failed = 6,
    Cancelled = 7,
    Blocked = 8
}
