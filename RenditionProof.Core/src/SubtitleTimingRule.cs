/*
 * Checks each subtitle asset in the scan for structure, timing and media range, and returns the
 * results as findings. Evaluate parses each file and turns parser issues into findings through
 * FromIssue or Unavailable. It then keeps the usable cues and asks ResolveDuration for one media
 * duration, taken from same-source audio or video or, for renditions, from the master. Where a
 * file is unreadable, the mapping is ambiguous or no duration exists, the result is an Unknown
 * finding rather than a guess. All numbers are written in the invariant culture.
 */
using System.Globalization;

namespace RenditionProof.Core;

/// <summary>Conservative, bounded evidence checks for subtitle structure, timing and media range.</summary>
public sealed class SubtitleTimingRule : IScanRule
{
    /// <summary>
    /// Slack added to the media duration before a cue counts as out of range; with a 60 s duration,
    /// a cue may end at 60.05 s.
    /// </summary>
    private const double PrecisionToleranceSeconds = 0.05d;

    public string Id => "RP.SUBTITLE.STRUCTURE";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var findings = new List<Finding>();
        foreach (var subtitle in context.Assets.Where(asset => asset.Kind == AssetKind.Subtitle))
        {
            // Cancellation is checked once per subtitle, and the same token is also passed into
            // the parser.
            context.CancellationToken.ThrowIfCancellationRequested();
            SubtitleParseResult parsed;
            // Parser failures are evidence states, not permissions to fall back to another reader.
            try { parsed = SubtitleParser.ParseFile(subtitle.FullPath, context.CancellationToken); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidDataException)
            { findings.Add(Unavailable(subtitle)); continue; }
            // When evidence is unavailable, only the first issue reaches the finding, and neither
            // issue findings nor a range check follow for this file.
            if (!parsed.EvidenceAvailable) { findings.Add(Unavailable(subtitle, parsed.Issues.Count > 0 ? parsed.Issues[0] : null)); continue; }
            foreach (var issue in parsed.Issues) findings.Add(FromIssue(subtitle, issue));

            // Only cues with finite times, a non-negative start and an end not before the start
            // take part in the range check; the rest are skipped here.
            var valid = parsed.Cues.Where(cue =>
                double.IsFinite(cue.StartSeconds) && double.IsFinite(cue.EndSeconds) && cue.StartSeconds >= 0 && cue.EndSeconds >= cue.StartSeconds).ToList();
            var duration = ResolveDuration(context, subtitle);
            // A missing cue list takes priority over a missing duration when the Actual reason is
            // chosen.
            if (valid.Count == 0 || duration.Asset == null)
            {
                findings.Add(new Finding { RuleId = "RP.SUBTITLE.RANGE", RuleVersion = Version, Status = FindingStatus.Unknown, Severity = FindingSeverity.Medium,
                    Message = "Subtitle-to-media range could not be established. Review the confirmed mapping and duration evidence.",
                    Expected = "valid cue timestamps and one confirmed, readable media duration",
                    Actual = valid.Count == 0 ? "no-valid-cue-timestamps" : duration.Reason,
                    AssetPaths = [subtitle.FullPath], Evidence = new Dictionary<string, string> { ["precisionToleranceSeconds"] = Number(PrecisionToleranceSeconds) } });
                continue;
            }
            // ResolveDuration returns a non-null asset only through CandidateDuration, which has
            // already checked for a positive, finite duration, so the null-forgiving reads hold.
            var durationSeconds = duration.Asset.Media!.DurationSeconds!.Value;
            // The limit is one representable double above duration plus tolerance, so a cue end
            // that lands on the next double up because of rounding still passes, while 60.06 s
            // against 60 s fails.
            var inclusiveEnd = Math.BitIncrement(durationSeconds + PrecisionToleranceSeconds);
            // Each out-of-range cue gets its own Fail finding, which names both the subtitle and
            // the media file used.
            foreach (var cue in valid.Where(cue => cue.EndSeconds > inclusiveEnd))
                findings.Add(new Finding { RuleId = "RP.SUBTITLE.RANGE", RuleVersion = Version, Status = FindingStatus.Fail, Severity = FindingSeverity.High,
                    Message = "A subtitle cue ends beyond the confirmed media duration.", Expected = $"cue end <= {Number(durationSeconds)} s + {Number(PrecisionToleranceSeconds)} s precision allowance",
                    Actual = "cue end " + Number(cue.EndSeconds) + " s", AssetPaths = [subtitle.FullPath, duration.Asset.FullPath],
                    Evidence = new Dictionary<string, string> { ["cueIndex"] = Integer(cue.Index), ["lineNumber"] = Integer(cue.LineNumber),
                        ["startSeconds"] = Number(cue.StartSeconds), ["endSeconds"] = Number(cue.EndSeconds),
                        ["durationSeconds"] = Number(durationSeconds), ["durationSource"] = duration.Reason,
                        ["precisionToleranceSeconds"] = Number(PrecisionToleranceSeconds) } });
        }
        return findings;
    }

    /// <summary>
    /// Only the BOUNDARIES code gets a specific message and line-number evidence; a null issue or
    /// any other code gives the generic unavailable finding with empty evidence.
    /// </summary>
    private Finding Unavailable(AssetRecord subtitle, SubtitleParseIssue? issue = null) => new()
    {
        RuleId = "RP.SUBTITLE.READ", RuleVersion = Version, Status = FindingStatus.Unknown, Severity = FindingSeverity.Medium,
        Message = issue?.Code == "BOUNDARIES"
            ? "Subtitle cue boundaries are ambiguous. Verify blank lines between cue blocks; complete timing and range were not established."
            : "Subtitle evidence is unavailable. Check file access, supported encoding and bounded file size; structure and timing were not established.",
        Expected = "readable, bounded SRT or VTT text with unambiguous cue blocks", Actual = issue?.Code == "BOUNDARIES" ? "ambiguous-cue-boundaries" : "unavailable",
        AssetPaths = [subtitle.FullPath],
        Evidence = issue?.Code == "BOUNDARIES" ? new Dictionary<string, string> { ["lineNumber"] = Integer(issue.LineNumber), ["reasonCode"] = "BOUNDARIES" } : new Dictionary<string, string>()
    };

    private Finding FromIssue(AssetRecord subtitle, SubtitleParseIssue issue)
    {
        // ZERO_DURATION shares the TIMESTAMP rule id but is only a Warning; any unlisted code
        // falls back to this rule's own Id as a Fail.
        var (ruleId, status, message) = issue.Code switch
        {
            "TIMESTAMP" => ("RP.SUBTITLE.TIMESTAMP", FindingStatus.Fail, "A subtitle cue has an invalid timestamp format."),
            "REVERSED" => ("RP.SUBTITLE.REVERSED", FindingStatus.Fail, "A subtitle cue ends before it starts."),
            "ORDER" => ("RP.SUBTITLE.ORDER", FindingStatus.Warning, "Subtitle cue start times are not in chronological order. Review whether this is intentional."),
            "ZERO_DURATION" => ("RP.SUBTITLE.TIMESTAMP", FindingStatus.Warning, "A subtitle cue has zero duration. Review it against the intended delivery format."),
            "UNAVAILABLE" => ("RP.SUBTITLE.READ", FindingStatus.Unknown, "Subtitle evidence is unavailable; review file access, encoding and size."),
            _ => (Id, FindingStatus.Fail, "The subtitle document has an invalid structure.")
        };
        // lineNumber is always recorded, and cueIndex only when the parser tied the issue to a
        // cue.
        var evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["lineNumber"] = Integer(issue.LineNumber) };
        if (issue.CueIndex is { } index) evidence["cueIndex"] = Integer(index);
        return new Finding { RuleId = ruleId, RuleVersion = Version, Status = status, Severity = status == FindingStatus.Fail ? FindingSeverity.High : FindingSeverity.Medium, Message = message,
            Expected = "valid subtitle structure and ordered cue timestamps", Actual = issue.Code, AssetPaths = [subtitle.FullPath], Evidence = evidence };
    }

    /// <summary>
    /// A master subtitle takes the project master's kind; a rendition subtitle must match exactly
    /// one confirmed rendition by Id, ignoring case, or no duration is resolved.
    /// </summary>
    private static DurationEvidence ResolveDuration(ScanContext context, AssetRecord subtitle)
    {
        InputKind kind;
        if (subtitle.IsMaster) kind = context.Project.Master.Kind;
        else
        {
            var renditions = context.Project.Renditions.Where(rendition => string.Equals(rendition.Id, subtitle.SourceId, StringComparison.OrdinalIgnoreCase)).ToList();
            // A subtitle must not inherit an alternative asset through a fuzzy identity match.
            if (renditions.Count != 1 || !renditions[0].Confirmed) return new(null, "unconfirmed-or-ambiguous-mapping");
            kind = renditions[0].Kind;
        }
        // The subtitle itself is in this list, so the list is never empty; a match needs the same
        // master flag and the same SourceId, ignoring case.
        var sameSource = context.Assets.Where(asset => asset.IsMaster == subtitle.IsMaster && string.Equals(asset.SourceId, subtitle.SourceId, StringComparison.OrdinalIgnoreCase)).ToList();
        var sameCandidates = AssetPairing.PrimaryCandidates(kind, sameSource);
        // When the source has any audio or video, its candidates decide the result even if they
        // are empty or ambiguous, and the master is not used as a fallback.
        if (sameSource.Any(asset => asset.Kind is AssetKind.Video or AssetKind.Audio)) return CandidateDuration(sameCandidates, "same-source");
        if (subtitle.IsMaster) return new(null, "media-duration-unavailable");
        // Only a rendition subtitle whose own source holds no audio or video borrows the master's
        // duration.
        return CandidateDuration(AssetPairing.MasterCandidates(context), "approved-master");
    }

    /// <summary>
    /// Exactly one candidate is required, and zero and several candidates give different reasons.
    /// </summary>
    private static DurationEvidence CandidateDuration(List<AssetRecord> candidates, string source)
    {
        // Ambiguity remains explicit; a subtitle must not inherit a different identity by fuzzy guessing.
        if (candidates.Count != 1) return new(null, candidates.Count > 1 ? "ambiguous-media-candidates" : "media-duration-unavailable");
        var candidate = candidates[0];
        // The > 0d pattern already rejects NaN, but positive infinity passes it, so IsFinite is
        // still needed; any probe error also rejects the candidate.
        return string.IsNullOrWhiteSpace(candidate.ProbeError) && candidate.Media?.DurationSeconds is > 0d and var duration && double.IsFinite(duration) ? new(candidate, source) : new(null, "media-duration-unavailable");
    }

    /// <summary>
    /// Pairs the chosen media asset, or null, with a reason string that ends up as Actual or as
    /// durationSource.
    /// </summary>
    private sealed record DurationEvidence(AssetRecord? Asset, string Reason);

    /// <summary>
    /// Writes at most three decimals without trailing zeros: 0.05 becomes "0.05" and 12.34567
    /// becomes "12.346".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Integer(int value) => value.ToString(CultureInfo.InvariantCulture);
}
