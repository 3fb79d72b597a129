/*
 * Contract that captures a provenance record for a project scanned with a given list of rules.
 */
namespace RenditionProof.Core;

public interface IScanProvenanceProvider
{
    Task<ScanProvenanceRecord> CaptureAsync(
        ProjectSpec project,
        IReadOnlyList<IScanRule> rules,
        CancellationToken cancellationToken);
}
