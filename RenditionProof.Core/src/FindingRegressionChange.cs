/*
 * How a finding changed between runs: new, status changed, persistent or resolved.
 */
namespace RenditionProof.Core;

public enum FindingRegressionChange
{
    New = 0,
    StatusChanged = 1,
    Persistent = 2,
    Resolved = 3
}
