/*
 * Compares speech-presence timelines of one approved master against the primary asset of each
 * confirmed rendition, and reports offset, drift, truncation and missing-speech warnings. When the
 * data cannot support timing claims, it reports an Unknown alignment finding instead. Each
 * timeline is first filtered by confidence and merged across short gaps. A search over quantized
 * constant offsets then picks the offset that pairs the most segment starts, and a least-squares
 * line through those pairs models the offset as a function of master time. That line gives the
 * global offset and the drift, and it projects each master region into the target to measure
 * overlap.
 */
using System.Globalization;

namespace RenditionProof.Core;

/// <summary>
/// Compares observed speech presence between the approved master and one
/// confirmed rendition after removing a bounded constant or smoothly changing
/// timeline offset. The comparison ignores waveform difference, tone, emotion,
/// pace, and spoken words.
/// </summary>
public sealed class VoiceTimelineComparisonRule : IScanRule
{
    /// <summary>
    /// Detections separated by at most 150 ms, or overlapping, are folded into one region by
    /// Normalize.
    /// </summary>
    private const double MergeGapSeconds = 0.150;
    /// <summary>
    /// Normalized timelines with more segments than this are treated as unusable. This also bounds
    /// how many starts are sampled in the offset search.
    /// </summary>
    private const int MaximumSegments = 500;
    /// <summary>
    /// Candidate offsets are snapped to a 50 ms grid, so nearly equal offsets collapse into one
    /// entry of the candidate set.
    /// </summary>
    private const double CandidateResolutionSeconds = 0.050;

    public string Id => "RP.VAD.TIMELINE";
    public int Version => 3;

    /// <summary>
    /// Returns no findings at all when the check is disabled, or when there is not exactly one
    /// master with speech data. A master with fewer than two or more than 500 normalized segments
    /// yields a single Unknown finding, and no rendition is examined.
    /// </summary>
    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        var expectations = context.Project.Expectations.VoiceActivity;
        if (!expectations.Enabled) return [];
        var masters = AssetPairing.MasterCandidates(context);
        if (masters.Count != 1 || masters[0].VoiceActivity is null) return [];
        var master = masters[0];
        var masterSegments = Normalize(master.VoiceActivity!.Segments, expectations.MinimumConfidence);
        var findings = new List<Finding>();
        if (masterSegments.Count < 2 || masterSegments.Count > MaximumSegments)
        {
            findings.Add(AlignmentUnknown("The approved master does not have a usable number of high-confidence speech segments.", master, masterSegments.Count, 0, 0));
            return findings;
        }

        // A confirmed rendition is skipped without a finding when it has no single primary asset
        // carrying speech data.
        foreach (var rendition in context.Project.Renditions.Where(value => value.Confirmed))
        {
            var targets = AssetPairing.PrimaryCandidates(
                rendition.Kind,
                context.Assets.Where(asset => asset.SourceId == rendition.Id));
            if (targets.Count != 1 || targets[0].VoiceActivity is null) continue;
            var target = targets[0];
            // Both detector versions must be non-blank and equal, ignoring case. Otherwise the
            // rendition gets an Unknown finding that shows both versions and is not compared.
            if (string.IsNullOrWhiteSpace(master.VoiceActivity!.ModelVersion) ||
                string.IsNullOrWhiteSpace(target.VoiceActivity!.ModelVersion) ||
                !string.Equals(master.VoiceActivity.ModelVersion, target.VoiceActivity.ModelVersion, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new Finding
                {
                    RuleId = "RP.VAD.ALIGNMENT",
                    RuleVersion = Version,
                    Status = FindingStatus.Unknown,
                    Severity = FindingSeverity.Medium,
                    Message = "Speech timelines were produced by different or unidentified detector versions.",
                    Expected = master.VoiceActivity.ModelVersion,
                    Actual = target.VoiceActivity.ModelVersion,
                    AssetPaths = [master.FullPath, target.FullPath]
                });
                continue;
            }
            var targetSegments = Normalize(target.VoiceActivity.Segments, expectations.MinimumConfidence);
            // The target must meet the same segment-count range as the master.
            if (targetSegments.Count < 2 || targetSegments.Count > MaximumSegments)
            {
                findings.Add(AlignmentUnknown($"Rendition '{rendition.Id}' does not have a usable number of high-confidence speech segments.", target, masterSegments.Count, targetSegments.Count, 0));
                continue;
            }
            Compare(master, target, masterSegments, targetSegments, expectations, findings);
        }
        return findings;
    }

    private void Compare(
        AssetRecord masterAsset,
        AssetRecord targetAsset,
        List<VoiceActivitySegment> master,
        List<VoiceActivitySegment> target,
        VoiceActivityExpectations expectations,
        List<Finding> findings)
    {
        var alignment = FindBestAlignment(master, target, expectations.BoundaryToleranceSeconds);
        // Coverage is the fraction of master segments that found a partner. For example, 8 pairs
        // out of 10 master segments gives 0.8.
        var coverage = (double)alignment.Pairs.Count / master.Count;
        if (alignment.Pairs.Count < 2 || coverage < expectations.MinimumAlignmentCoverage)
        {
            findings.Add(AlignmentUnknown("Speech timelines could not be aligned with enough coverage for a reliable comparison.", targetAsset, master.Count, target.Count, coverage));
            return;
        }
        var fit = Fit(alignment.Pairs);
        // Written as a negated comparison, so a NaN residual also counts as too inconsistent.
        if (!(fit.ResidualSeconds <= expectations.BoundaryToleranceSeconds))
        {
            findings.Add(AlignmentUnknown("Speech timeline alignment is too inconsistent for timing claims.", targetAsset, master.Count, target.Count, coverage, fit.ResidualSeconds));
            return;
        }
        var initialOffset = fit.OffsetAt(master[0].StartSeconds);
        // Drift is the fitted offset at the last master start minus the fitted offset at the
        // first, which equals the slope times that span. For example, a slope of 0.001 over 600 s
        // gives 0.6 s.
        var cumulativeChange = fit.OffsetAt(master[^1].StartSeconds) - initialOffset;
        // Built once and copied by Create for each warning.
        var evidence = Evidence(masterAsset, targetAsset, alignment, fit, coverage);
        if (Math.Abs(initialOffset) > expectations.GlobalOffsetToleranceSeconds)
        {
            findings.Add(Create("RP.VAD.GLOBAL_OFFSET", "A consistent speech timeline offset was detected.", $"within {Seconds(expectations.GlobalOffsetToleranceSeconds)} of the approved master", $"{SignedSeconds(initialOffset)} at the first master speech region", masterAsset, targetAsset, evidence));
        }
        // At least three pairs are required because a line through two points always fits exactly,
        // so a slope from two pairs proves nothing.
        if (alignment.Pairs.Count >= 3 && Math.Abs(cumulativeChange) > expectations.DriftToleranceSeconds)
        {
            findings.Add(Create("RP.VAD.DRIFT", "Speech timing accumulates drift across the rendition.", $"<= {Seconds(expectations.DriftToleranceSeconds)} cumulative change", $"{SignedSeconds(cumulativeChange)} from first to last master speech region", masterAsset, targetAsset, evidence));
        }
        foreach (var missing in FindMissingGroups(master, target, fit, expectations))
        {
            // A group that includes master index 0 is reported as head truncation, even if it also
            // reaches the last index.
            var ruleId = missing.FirstIndex == 0 ? "RP.VAD.TRUNCATION_HEAD" : missing.LastIndex == master.Count - 1 ? "RP.VAD.TRUNCATION_TAIL" : "RP.VAD.MISSING_SPEECH";
            var position = ruleId switch
            {
                "RP.VAD.TRUNCATION_HEAD" => "at the head of the rendition",
                "RP.VAD.TRUNCATION_TAIL" => "at the tail of the rendition",
                _ => "inside the rendition"
            };
            findings.Add(Create(
                ruleId,
                $"A high-confidence master speech region appears absent {position}.",
                $">= {Percent(expectations.MinimumSpeechOverlapRatio * 100)} overlap with target speech",
                $"{Seconds(missing.SpeechSeconds)} missing master speech from {Seconds(missing.StartSeconds)} to {Seconds(missing.EndSeconds)}",
                masterAsset,
                targetAsset,
                evidence));
        }
    }

    /// <summary>
    /// Drops segments below the confidence floor and merges each remaining one into the previous
    /// region when it starts within MergeGapSeconds of that region's end. Only the last merged
    /// region is checked, so input order matters. For example, 1.00–2.00 followed by 2.10–3.00 has
    /// a gap of 0.10, so the two become 1.00–3.00. The merged region keeps the higher of the two
    /// confidences.
    /// </summary>
    private static List<VoiceActivitySegment> Normalize(IReadOnlyList<VoiceActivitySegment> segments, double minimumConfidence)
    {
        var merged = new List<VoiceActivitySegment>();
        foreach (var segment in segments.Where(segment => segment.Confidence >= minimumConfidence))
        {
            if (merged.Count > 0 && segment.StartSeconds - merged[^1].EndSeconds <= MergeGapSeconds)
            {
                var previous = merged[^1];
                merged[^1] = new VoiceActivitySegment(
                    previous.StartSeconds,
                    Math.Max(previous.EndSeconds, segment.EndSeconds),
                    Math.Max(previous.Confidence, segment.Confidence));
            }
            else merged.Add(segment);
        }
        return merged;
    }

    /// <summary>
    /// Candidate offsets are target start minus master start, taken from a sampled grid of index
    /// pairs plus zero. Each is rounded to the 50 ms grid: 1.27 s becomes 25.4 ticks, then 25
    /// ticks, which is 1.25 s. Candidates are ranked by number of pairs, then by the lower mean
    /// absolute deviation, then, for near-equal deviation, by the offset closer to zero.
    /// </summary>
    private static Alignment FindBestAlignment(List<VoiceActivitySegment> master, List<VoiceActivitySegment> target, double tolerance)
    {
        var candidateTicks = new HashSet<long> { 0 };
        // Every master.Count/50-th segment is sampled, with at least every one. For example, 120
        // segments give a step of 2 and 60 samples.
        var masterStep = Math.Max(1, master.Count / 50);
        var targetStep = Math.Max(1, target.Count / 50);
        for (var masterIndex = 0; masterIndex < master.Count; masterIndex += masterStep)
        {
            for (var targetIndex = 0; targetIndex < target.Count; targetIndex += targetStep)
            {
                var candidate = target[targetIndex].StartSeconds - master[masterIndex].StartSeconds;
                candidateTicks.Add((long)Math.Round(candidate / CandidateResolutionSeconds, MidpointRounding.AwayFromZero));
            }
        }
        // The seed has no pairs, so any candidate that pairs anything replaces it. If no candidate
        // pairs anything, an empty alignment is returned.
        var best = new Alignment([], 0, double.MaxValue);
        foreach (var ticks in candidateTicks)
        {
            var candidate = ticks * CandidateResolutionSeconds;
            var pairs = Match(master, target, candidate, tolerance);
            var residual = pairs.Count == 0
                ? double.MaxValue
                : pairs.Average(pair => Math.Abs(pair.OffsetSeconds - candidate));
            if (pairs.Count > best.Pairs.Count ||
                (pairs.Count == best.Pairs.Count && residual < best.CandidateResidualSeconds) ||
                (pairs.Count == best.Pairs.Count && Math.Abs(residual - best.CandidateResidualSeconds) < 0.000001 && Math.Abs(candidate) < Math.Abs(best.CandidateOffsetSeconds)))
            {
                best = new Alignment(pairs, candidate, residual);
            }
        }
        return best;
    }

    /// <summary>
    /// Two-pointer walk over both start-ordered lists. When a target start lies within tolerance of
    /// master start plus offset, both segments are paired and both pointers advance. A target start
    /// that is too early is skipped; otherwise the master segment goes unmatched. For example, with
    /// offset 1.0 and tolerance 0.2, a master start of 5.0 pairs with a target start of 6.1.
    /// </summary>
    private static List<MatchedPair> Match(List<VoiceActivitySegment> master, List<VoiceActivitySegment> target, double offset, double tolerance)
    {
        var pairs = new List<MatchedPair>();
        var masterIndex = 0;
        var targetIndex = 0;
        while (masterIndex < master.Count && targetIndex < target.Count)
        {
            var expectedTarget = master[masterIndex].StartSeconds + offset;
            var difference = target[targetIndex].StartSeconds - expectedTarget;
            if (Math.Abs(difference) <= tolerance)
            {
                pairs.Add(new MatchedPair(master[masterIndex], target[targetIndex]));
                masterIndex++;
                targetIndex++;
            }
            else if (difference < 0) targetIndex++;
            else masterIndex++;
        }
        return pairs;
    }

    /// <summary>
    /// Ordinary least squares of pair offset against master start, and the residual is the
    /// root-mean-square deviation from that line. For example, pairs (10 s, 0.5) and (20 s, 0.6)
    /// give a slope of 0.5/50 = 0.01, an intercept of 0.40 and a residual of 0.
    /// </summary>
    private static LinearFit Fit(IReadOnlyList<MatchedPair> pairs)
    {
        var meanX = pairs.Average(pair => pair.Master.StartSeconds);
        var meanY = pairs.Average(pair => pair.OffsetSeconds);
        var variance = pairs.Sum(pair => Math.Pow(pair.Master.StartSeconds - meanX, 2));
        // When all master starts coincide the slope is undefined, so the fit falls back to a
        // constant at the mean offset.
        var slope = variance <= double.Epsilon
            ? 0
            : pairs.Sum(pair => (pair.Master.StartSeconds - meanX) * (pair.OffsetSeconds - meanY)) / variance;
        var intercept = meanY - (slope * meanX);
        var residual = Math.Sqrt(pairs.Average(pair => Math.Pow(
            pair.OffsetSeconds - (intercept + (slope * pair.Master.StartSeconds)),
            2)));
        return new LinearFit(intercept, slope, residual);
    }

    /// <summary>
    /// Projects each master region into target time, using the fitted offset evaluated separately
    /// at its start and at its end. It then sums the region's intersection with every target
    /// segment. A region whose covered fraction falls below the minimum ratio is missing. For
    /// example, a projected 10.0–12.0 region with target speech on 11.5–13.0 is covered 0.25.
    /// </summary>
    private static List<MissingGroup> FindMissingGroups(
        List<VoiceActivitySegment> master,
        IReadOnlyList<VoiceActivitySegment> target,
        LinearFit fit,
        VoiceActivityExpectations expectations)
    {
        var missing = new List<(int Index, VoiceActivitySegment Segment, double ExpectedStart, double ExpectedEnd)>();
        for (var index = 0; index < master.Count; index++)
        {
            var segment = master[index];
            var expectedStart = segment.StartSeconds + fit.OffsetAt(segment.StartSeconds);
            var expectedEnd = segment.EndSeconds + fit.OffsetAt(segment.EndSeconds);
            // The 1 ms floor prevents division by zero when the projected region has no positive
            // length.
            var duration = Math.Max(0.001, expectedEnd - expectedStart);
            var overlap = target.Sum(candidate => Math.Max(0, Math.Min(expectedEnd, candidate.EndSeconds) - Math.Max(expectedStart, candidate.StartSeconds)));
            if (overlap / duration < expectations.MinimumSpeechOverlapRatio) missing.Add((index, segment, expectedStart, expectedEnd));
        }

        var groups = new List<MissingGroup>();
        foreach (var item in missing)
        {
            var speech = item.Segment.EndSeconds - item.Segment.StartSeconds;
            // Consecutive missing master indices join one group only if the next projected start
            // falls within boundary tolerance of the group's projected end. The group's speech
            // total adds master durations, not the gaps between them.
            if (groups.Count > 0 &&
                item.Index == groups[^1].LastIndex + 1 &&
                item.ExpectedStart - groups[^1].EndSeconds <= expectations.BoundaryToleranceSeconds)
            {
                var group = groups[^1];
                groups[^1] = group with
                {
                    LastIndex = item.Index,
                    EndSeconds = item.ExpectedEnd,
                    SpeechSeconds = group.SpeechSeconds + speech
                };
            }
            else groups.Add(new MissingGroup(item.Index, item.Index, item.ExpectedStart, item.ExpectedEnd, speech));
        }
        // Groups whose total missing speech is shorter than the configured region length are
        // dropped.
        return groups.Where(group => group.SpeechSeconds >= expectations.MissingSpeechRegionSeconds).ToList();
    }

    /// <summary>
    /// Unknown, medium-severity finding carrying segment counts and coverage, with coverage shown
    /// as a percentage (0.8 becomes "80%"). It lists only the one asset it concerns. The residual
    /// is added to the evidence only when supplied.
    /// </summary>
    private Finding AlignmentUnknown(string message, AssetRecord asset, int masterCount, int targetCount, double coverage, double? residual = null)
    {
        var evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["masterSegments"] = masterCount.ToString(CultureInfo.InvariantCulture),
            ["targetSegments"] = targetCount.ToString(CultureInfo.InvariantCulture),
            ["alignmentCoverage"] = coverage.ToString("0.###", CultureInfo.InvariantCulture)
        };
        if (residual is not null) evidence["fitResidualSeconds"] = residual.Value.ToString("0.###", CultureInfo.InvariantCulture);
        return new Finding
        {
            RuleId = "RP.VAD.ALIGNMENT",
            RuleVersion = Version,
            Status = FindingStatus.Unknown,
            Severity = FindingSeverity.Medium,
            Message = message,
            Expected = "stable high-confidence speech alignment",
            Actual = $"master={masterCount.ToString(CultureInfo.InvariantCulture)}, target={targetCount.ToString(CultureInfo.InvariantCulture)}, coverage={Percent(coverage * 100)}",
            AssetPaths = [asset.FullPath],
            Evidence = evidence
        };
    }

    /// <summary>
    /// Warning, high-severity finding naming both assets. It copies the shared evidence so that
    /// each finding owns its own dictionary.
    /// </summary>
    private Finding Create(string ruleId, string message, string expected, string actual, AssetRecord master, AssetRecord target, Dictionary<string, string> evidence) => new()
    {
        RuleId = ruleId,
        RuleVersion = Version,
        Status = FindingStatus.Warning,
        Severity = FindingSeverity.High,
        Message = message,
        Expected = expected,
        Actual = actual,
        AssetPaths = [master.FullPath, target.FullPath],
        Evidence = new Dictionary<string, string>(evidence, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// A missing detector version is recorded as an empty value rather than omitted.
    /// </summary>
    private static Dictionary<string, string> Evidence(
        AssetRecord master,
        AssetRecord target,
        Alignment alignment,
        LinearFit fit,
        double coverage) => new(StringComparer.OrdinalIgnoreCase)
        {
            ["masterModel"] = master.VoiceActivity?.ModelVersion ?? string.Empty,
            ["targetModel"] = target.VoiceActivity?.ModelVersion ?? string.Empty,
            ["matchedSegments"] = alignment.Pairs.Count.ToString(CultureInfo.InvariantCulture),
            ["alignmentCoverage"] = coverage.ToString("0.###", CultureInfo.InvariantCulture),
            ["candidateOffsetSeconds"] = alignment.CandidateOffsetSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            ["fitResidualSeconds"] = fit.ResidualSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            ["offsetSlope"] = fit.Slope.ToString("0.######", CultureInfo.InvariantCulture)
        };

    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + " s";
    /// <summary>
    /// Positive values get an explicit plus sign and zero prints as "0", so 0.25 becomes "+0.25 s".
    /// </summary>
    private static string SignedSeconds(double value) => value.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture) + " s";
    private static string Percent(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// OffsetSeconds is positive when the target's speech starts later than the master's.
    /// </summary>
    private sealed record MatchedPair(VoiceActivitySegment Master, VoiceActivitySegment Target)
    {
        public double OffsetSeconds => Target.StartSeconds - Master.StartSeconds;
    }

    /// <summary>
    /// The candidate offset and its mean absolute deviation are what the search ranks by. The
    /// regression fit is computed separately afterwards.
    /// </summary>
    private sealed record Alignment(
        IReadOnlyList<MatchedPair> Pairs,
        double CandidateOffsetSeconds,
        double CandidateResidualSeconds);

    /// <summary>
    /// OffsetAt gives the fitted target-minus-master offset at a given master time.
    /// </summary>
    private sealed record LinearFit(double Intercept, double Slope, double ResidualSeconds)
    {
        public double OffsetAt(double masterSeconds) => Intercept + (Slope * masterSeconds);
    }

    /// <summary>
    /// Indices refer to the normalized master list. Start and end are projected target times, and
    /// SpeechSeconds sums the master durations in the group.
    /// </summary>
    private sealed record MissingGroup(
        int FirstIndex,
        int LastIndex,
        double StartSeconds,
        double EndSeconds,
        double SpeechSeconds);
}
