/*
 * Reason categories for unknown results: mapping, tool or analysis, missing evidence, or other.
 */
namespace RenditionProof.Core;

public enum UnknownReasonCategory
{
    Mapping = 0,
    ToolOrAnalysis = 1,
    MissingEvidence = 2,
    Other = 3
}
