/*
 * Immutable record of one watch cycle's processed, findings-failed, input-error and skipped
 * counts.
 */
namespace RenditionProof.Core;

public sealed record WatchCycleSummary(int ProcessedCount, int FindingsFailedCount, int InputErrorCount, int SkippedCount);
