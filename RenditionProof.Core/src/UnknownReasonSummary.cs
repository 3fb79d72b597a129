/*
 * Summarizes the findings whose status is Unknown by grouping them on category, rule id, rule
 * version and display title. Each group keeps every such finding with its 1-based position in the
 * input list. From walks the list once, CategoryFor assigns each finding a category, and the title
 * comes either from a fixed table for subtitle-range reasons or from FindingHandlingAdvice.
 */
namespace RenditionProof.Core;

public sealed record UnknownReasonSummary(
    int Count,
    IReadOnlyList<UnknownReasonGroup> Groups)
{
    public static UnknownReasonSummary From(IReadOnlyList<Finding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);

        var groupsByReason = new Dictionary<(
            UnknownReasonCategory Category,
            string RuleId,
            int RuleVersion,
            string Title), List<UnknownFindingReference>>();
        var count = 0;

        for (var index = 0; index < findings.Count; index++)
        {
            var finding = findings[index];
            if (finding.Status != FindingStatus.Unknown)
            {
                continue;
            }

            var category = CategoryFor(finding);
            // Subtitle-range findings take their title from Actual, so different causes under one
            // rule id form separate groups. Any other Actual value falls back to the advice title.
            var title = finding.RuleId switch
            {
                "RP.SUBTITLE.RANGE" when finding.Actual is "unconfirmed-or-ambiguous-mapping" =>
                    "Subtitle mapping is unconfirmed or ambiguous",
                "RP.SUBTITLE.RANGE" when finding.Actual is "ambiguous-media-candidates" =>
                    "Subtitle media association is ambiguous",
                "RP.SUBTITLE.RANGE" when finding.Actual is "media-duration-unavailable" =>
                    "Media duration is unavailable",
                "RP.SUBTITLE.RANGE" when finding.Actual is "no-valid-cue-timestamps" =>
                    "No valid subtitle cue timestamps",
                _ => FindingHandlingAdvice.For(finding).Title
            };
            var key = (category, finding.RuleId, finding.RuleVersion, title);
            if (!groupsByReason.TryGetValue(key, out var references))
            {
                references = [];
                groupsByReason.Add(key, references);
            }

            // Positions are 1-based: the third finding in the list is recorded as 3. Count always
            // equals the total size of all groups.
            references.Add(new UnknownFindingReference(index + 1, finding));
            count++;
        }

        var groups = groupsByReason.Select(group => new UnknownReasonGroup(
            group.Key.Category,
            group.Key.RuleId,
            group.Key.RuleVersion,
            group.Key.Title,
            group.Value.AsReadOnly())).ToArray();

        return new UnknownReasonSummary(count, Array.AsReadOnly(groups));
    }

    /// <summary>
    /// Switch arms are tried in order, so the guarded RP.SUBTITLE.RANGE arm must stay above the
    /// unguarded one. Subtitle findings with the two ambiguity values become Mapping, and all other
    /// subtitle-range findings become MissingEvidence.
    /// </summary>
    private static UnknownReasonCategory CategoryFor(Finding finding) =>
        finding.RuleId switch
        {
            "RP.INPUT.PRESENCE" or "RP.PAIRING.AMBIGUOUS" => UnknownReasonCategory.Mapping,
            "RP.SUBTITLE.RANGE" when finding.Actual is
                "unconfirmed-or-ambiguous-mapping" or
                "ambiguous-media-candidates" => UnknownReasonCategory.Mapping,
            "RP.AUDIO.ANALYSIS" or "RP.MEDIA.PROBE" or "RP.VAD.HEALTH" =>
                UnknownReasonCategory.ToolOrAnalysis,
            "RP.INPUT.ACCESS" or "RP.SUBTITLE.RANGE" or "RP.SUBTITLE.READ" or "RP.VAD.ALIGNMENT" or "RP.VERSION.PREVIOUS" =>
                UnknownReasonCategory.MissingEvidence,
            _ => UnknownReasonCategory.Other
        };
}
