/*
 * Scan rule identified by Id and Version that evaluates a scan context into findings.
 */
namespace RenditionProof.Core;

public interface IScanRule
{
    string Id { get; }

    int Version { get; }

    IReadOnlyList<Finding> Evaluate(ScanContext context);
}
