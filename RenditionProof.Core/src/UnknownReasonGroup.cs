/*
 * Groups Unknown findings that share a category, rule and reason, keeps each finding's number, and
 * derives a count and display labels.
 */
namespace RenditionProof.Core;

public sealed record UnknownFindingReference(int FindingNumber, Finding Finding);

public sealed record UnknownReasonGroup(
    UnknownReasonCategory Category,
    string? RuleId,
    int RuleVersion,
    string Reason,
    IReadOnlyList<UnknownFindingReference> Findings)
{
    public int Count => Findings.Count;

    public string RuleLabel => $"{RuleId}@{RuleVersion}";

    /// <summary>
    /// Unlisted category values get the catch-all label.
    /// </summary>
    public string CategoryLabel => Category switch
    {
        UnknownReasonCategory.Mapping => "Mapping",
        UnknownReasonCategory.ToolOrAnalysis => "Tool / analysis",
        UnknownReasonCategory.MissingEvidence => "Missing / inconclusive evidence",
        _ => "Other recorded Unknown",
    };
}
