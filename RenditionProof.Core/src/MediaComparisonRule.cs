/*
 * Compares each confirmed rendition's media against a single master and against the project's
 * expectations. Findings go out under several sub-rule ids but carry this rule's version. Evaluate
 * resolves the master and each rendition's primary asset through AssetPairing and skips whenever
 * either is ambiguous or lacks probed media. It then runs the duration, video, stream-count and
 * audio-language checks in turn, each appending to one shared findings list.
 */
using System.Globalization;

namespace RenditionProof.Core;

public sealed class MediaComparisonRule : IScanRule
{
    /// <summary>
    /// Maps three-letter language codes to two-letter ones, covering both spellings where two
    /// exist, such as "fre" and "fra" for "fr". Lookup ignores case, and codes absent here are
    /// compared unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Iso639Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chi"] = "zh",
        ["zho"] = "zh",
        ["eng"] = "en",
        ["fre"] = "fr",
        ["fra"] = "fr",
        ["ger"] = "de",
        ["deu"] = "de",
        ["ita"] = "it",
        ["jpn"] = "ja",
        ["kor"] = "ko",
        ["por"] = "pt",
        ["rus"] = "ru",
        ["spa"] = "es"
    };

    public string Id => "RP.MEDIA.COMPARE";
    public int Version => 3;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        var findings = new List<Finding>();
        var masterCandidates = AssetPairing.MasterCandidates(context);
        // Without exactly one master that has probe data there is nothing to compare against, so
        // no findings are produced at all.
        if (masterCandidates.Count != 1 || masterCandidates[0].Media is null) return findings;
        var master = masterCandidates[0];
        foreach (var rendition in context.Project.Renditions.Where(value => value.Confirmed))
        {
            var candidates = AssetPairing.PrimaryCandidates(rendition.Kind,
                context.Assets.Where(asset => asset.SourceId == rendition.Id));
            // Ambiguous or unprobed renditions are skipped without a finding from this rule.
            if (candidates.Count != 1 || candidates[0].Media is null) continue;
            var target = candidates[0];
            CompareDuration(context, master, target, rendition, findings);
            CompareVideo(master, target, findings);
            CompareExpectedStreams(context.Project.Expectations, target, findings);
            CompareLanguageTag(context.Project.Expectations, target, rendition, findings);
        }
        return findings;
    }

    private void CompareDuration(ScanContext context, AssetRecord master, AssetRecord target, RenditionSpec rendition, List<Finding> findings)
    {
        var expected = master.Media?.DurationSeconds;
        var actual = target.Media?.DurationSeconds;
        // If either side lacks a duration, the check is skipped rather than failed.
        if (expected is null || actual is null) return;
        var delta = Math.Abs(expected.Value - actual.Value);
        // A delta equal to the tolerance passes. With a 0.5 s tolerance and a 120 s master, 120.5
        // s passes, while 121 s fails with delta 1.
        if (delta <= context.Project.Expectations.DurationToleranceSeconds) return;
        findings.Add(new Finding
        {
            RuleId = "RP.MEDIA.DURATION",
            RuleVersion = Version,
            Status = rendition.Kind == InputKind.Audio ? FindingStatus.Unknown : FindingStatus.Fail,
            Severity = FindingSeverity.High,
            Message = $"Rendition '{rendition.Id}' differs from the master duration beyond tolerance.",
            Expected = $"within {context.Project.Expectations.DurationToleranceSeconds.ToString("0.###", CultureInfo.InvariantCulture)} s of {expected.Value.ToString("0.###", CultureInfo.InvariantCulture)} s",
            Actual = $"{actual.Value.ToString("0.###", CultureInfo.InvariantCulture)} s (delta {delta.ToString("0.###", CultureInfo.InvariantCulture)} s)",
            AssetPaths = [master.FullPath, target.FullPath]
        });
    }

    private void CompareVideo(AssetRecord master, AssetRecord target, List<Finding> findings)
    {
        // Only the first video stream on each side is compared. If either side has none, both
        // resolution and frame-rate checks are skipped.
        var masterVideo = master.Media?.Streams.FirstOrDefault(stream => stream.CodecType == "video");
        var targetVideo = target.Media?.Streams.FirstOrDefault(stream => stream.CodecType == "video");
        if (masterVideo is null || targetVideo is null) return;
        if (masterVideo.Width != targetVideo.Width || masterVideo.Height != targetVideo.Height)
        {
            findings.Add(CreateMismatch("RP.MEDIA.RESOLUTION", "Video resolution differs from the approved master.",
                $"{masterVideo.Width}x{masterVideo.Height}", $"{targetVideo.Width}x{targetVideo.Height}", master, target));
        }
        // Frame rates are compared as text ignoring case, so equal rates written differently count
        // as a mismatch. Two missing rates match, and a single missing rate is shown as "unknown".
        if (!string.Equals(masterVideo.FrameRate, targetVideo.FrameRate, StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(CreateMismatch("RP.MEDIA.FRAMERATE", "Video frame rate differs from the approved master.",
                masterVideo.FrameRate ?? "unknown", targetVideo.FrameRate ?? "unknown", master, target));
        }
    }

    private void CompareExpectedStreams(ProjectExpectations expectations, AssetRecord target, List<Finding> findings)
    {
        if (target.Media is null) return;
        // Each stream kind is checked only when its expected count is set. A null expectation
        // skips it, while an expected 0 flags any stream of that kind.
        foreach (var pair in new[]
        {
            ("video", expectations.VideoStreamCount),
            ("audio", expectations.AudioStreamCount),
            ("subtitle", expectations.SubtitleStreamCount)
        })
        {
            if (pair.Item2 is null) continue;
            var actual = target.Media.Streams.Count(stream => stream.CodecType == pair.Item1);
            if (actual != pair.Item2.Value)
            {
                findings.Add(new Finding
                {
                    RuleId = "RP.STREAM." + pair.Item1.ToUpperInvariant() + "_COUNT",
                    RuleVersion = Version,
                    Status = FindingStatus.Fail,
                    Severity = FindingSeverity.High,
                    Message = "Unexpected " + pair.Item1 + " stream count.",
                    Expected = pair.Item2.Value.ToString(CultureInfo.InvariantCulture),
                    Actual = actual.ToString(CultureInfo.InvariantCulture),
                    AssetPaths = [target.FullPath]
                });
            }
        }
    }

    private void CompareLanguageTag(ProjectExpectations expectations, AssetRecord target,
        RenditionSpec rendition, List<Finding> findings)
    {
        if (!expectations.RequireAudioLanguageTag || target.Media is null) return;
        // Only audio streams with a non-blank language tag are collected; untagged audio streams
        // are ignored.
        var tags = target.Media.Streams
            .Where(stream => stream.CodecType == "audio" && !string.IsNullOrWhiteSpace(stream.Language))
            .Select(stream => stream.Language!)
            .ToList();
        // Having no tags at all is its own failure. The early return keeps the mismatch check
        // below from running on an empty list.
        if (tags.Count == 0)
        {
            findings.Add(new Finding
            {
                RuleId = "RP.STREAM.AUDIO_LANGUAGE",
                RuleVersion = Version,
                Status = FindingStatus.Fail,
                Severity = FindingSeverity.High,
                Message = $"Rendition '{rendition.Id}' has no audio language tag.",
                Expected = rendition.Locale,
                Actual = "missing",
                AssetPaths = [target.FullPath]
            });
            return;
        }
        var expectedLanguage = NormalizeLanguage(rendition.Locale);
        // Passes if any one tag matches. Locale "fr-CA" normalizes to "fr", so tags "eng, fre"
        // pass because "fre" also becomes "fr".
        if (tags.All(tag => !string.Equals(NormalizeLanguage(tag), expectedLanguage, StringComparison.OrdinalIgnoreCase)))
        {
            findings.Add(new Finding
            {
                RuleId = "RP.STREAM.AUDIO_LANGUAGE",
                RuleVersion = Version,
                Status = FindingStatus.Fail,
                Severity = FindingSeverity.High,
                Message = $"Rendition '{rendition.Id}' has an unexpected audio language tag.",
                Expected = rendition.Locale,
                Actual = string.Join(", ", tags),
                AssetPaths = [target.FullPath]
            });
        }
    }

    private static string NormalizeLanguage(string value)
    {
        // Keeps the text before the first '-' or '_' and lowercases it, so "pt_BR" and " PT-br "
        // both give "pt". Aliases are then folded, such as "spa" to "es".
        var primary = value.Trim().Split(['-', '_'], 2)[0].ToLowerInvariant();
        return Iso639Aliases.TryGetValue(primary, out var normalized) ? normalized : primary;
    }

    /// <summary>
    /// Shared by the resolution and frame-rate checks; the paths list the master first, then the
    /// target.
    /// </summary>
    private Finding CreateMismatch(string ruleId, string message, string expected, string actual, AssetRecord master, AssetRecord target)
    {
        return new Finding
        {
            RuleId = ruleId,
            RuleVersion = Version,
            Status = FindingStatus.Fail,
            Severity = FindingSeverity.High,
            Message = message,
            Expected = expected,
            Actual = actual,
            AssetPaths = [master.FullPath, target.FullPath]
        };
    }
}
