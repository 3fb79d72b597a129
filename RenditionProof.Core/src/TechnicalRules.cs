/*
 * Two rules inspect assets that carry audio, meaning audio files or any asset whose probe lists an
 * audio stream, using analysis results already attached to each asset. The audio-quality rule
 * turns a decoded-signal summary into findings for total silence, clipping, long or edge silence
 * and channel imbalance against configurable thresholds. The voice-activity rule checks that a
 * detector produced well-formed segments and at least one confident speech region. Both return
 * nothing when their policy is disabled, and a recorded error yields an Unknown finding that ends
 * checks for that asset.
 */
using System.Globalization;

namespace RenditionProof.Core;

public sealed class AudioQualityRule : IScanRule
{
    public string Id => "RP.AUDIO.QUALITY";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        if (!context.Project.Expectations.AudioQuality.Enabled) return Array.Empty<Finding>();
        var policy = context.Project.Expectations.AudioQuality;
        var findings = new List<Finding>();
        foreach (var asset in context.Assets.Where(HasAudio))
        {
            // An analysis error takes precedence over any result and is reported as Unknown, with
            // no pass or fail judgement.
            if (!string.IsNullOrWhiteSpace(asset.AudioAnalysisError))
            {
                findings.Add(Create("RP.AUDIO.ANALYSIS", FindingStatus.Unknown, FindingSeverity.High,
                    "Audio quality could not be analyzed.", "decoded 48 kHz PCM audio", asset.AudioAnalysisError, asset));
                continue;
            }
            var analysis = asset.AudioAnalysis;
            // Assets with neither an error nor a result are skipped without a finding.
            if (analysis is null) continue;
            // One evidence dictionary is built per asset, and that same instance is attached to
            // every finding raised for it.
            var evidence = Evidence(analysis);
            // A peak at or below the threshold counts as silent. With a -60 dBFS threshold and a
            // -72 dBFS peak, a Critical failure is raised and continue skips every remaining check
            // for that asset.
            if (analysis.PeakDbFs <= policy.SilenceThresholdDbFs)
            {
                findings.Add(Create("RP.AUDIO.SILENCE_ALL", FindingStatus.Fail, FindingSeverity.Critical,
                    "The decoded audio is effectively silent.", $"> {Db(policy.SilenceThresholdDbFs)} dBFS peak",
                    $"{Db(analysis.PeakDbFs)} dBFS peak", asset, evidence));
                continue;
            }
            // From here on each check is independent, so one asset can yield several findings.
            // Percent appends "%" to the raw value, so 0.5 prints as "0.5%".
            if (analysis.ClippedSamplePercent > policy.MaxClippedSamplePercent)
            {
                findings.Add(Create("RP.AUDIO.CLIPPING", FindingStatus.Fail, FindingSeverity.High,
                    "Clipped or near-full-scale samples exceed the configured limit.",
                    $"<= {Percent(policy.MaxClippedSamplePercent)} at or above {Db(policy.ClippingThresholdDbFs)} dBFS",
                    $"{Percent(analysis.ClippedSamplePercent)} ({analysis.ClippedSampleCount.ToString(CultureInfo.InvariantCulture)} samples)",
                    asset, evidence));
            }
            if (analysis.MaxSilenceSeconds > policy.LongSilenceSeconds)
            {
                findings.Add(Create("RP.AUDIO.SILENCE_LONG", FindingStatus.Warning, FindingSeverity.Medium,
                    "A long silent region was detected.", $"<= {Seconds(policy.LongSilenceSeconds)}",
                    Seconds(analysis.MaxSilenceSeconds), asset, evidence));
            }
            // Head and tail share one limit and one finding. Either side going over triggers it,
            // and both values are reported.
            if (analysis.HeadSilenceSeconds > policy.HeadTailSilenceSeconds || analysis.TailSilenceSeconds > policy.HeadTailSilenceSeconds)
            {
                findings.Add(Create("RP.AUDIO.SILENCE_HEAD_TAIL", FindingStatus.Warning, FindingSeverity.Medium,
                    "Head or tail silence exceeds the configured limit.", $"each <= {Seconds(policy.HeadTailSilenceSeconds)}",
                    $"head {Seconds(analysis.HeadSilenceSeconds)}, tail {Seconds(analysis.TailSilenceSeconds)}", asset, evidence));
            }
            // Requiring two or more channels means mono audio is never flagged for imbalance,
            // whatever ChannelBalanceDb holds.
            if (analysis.Channels >= 2 && analysis.ChannelBalanceDb > policy.MaxChannelBalanceDb)
            {
                findings.Add(Create("RP.AUDIO.CHANNEL_BALANCE", FindingStatus.Fail, FindingSeverity.High,
                    "Audio channel RMS levels are imbalanced.", $"<= {Db(policy.MaxChannelBalanceDb)} dB difference",
                    $"{Db(analysis.ChannelBalanceDb)} dB difference", asset, evidence));
            }
        }
        return findings;
    }

    /// <summary>
    /// A null Media makes the comparison null, and "== true" turns that into false, so an unprobed
    /// non-audio asset is left out.
    /// </summary>
    private static bool HasAudio(AssetRecord asset)
    {
        return asset.Kind == AssetKind.Audio || asset.Media?.Streams.Any(stream => stream.CodecType == "audio") == true;
    }

    private Finding Create(string ruleId, FindingStatus status, FindingSeverity severity, string message,
        string expected, string actual, AssetRecord asset,
        Dictionary<string, string>? evidence = null)
    {
        // A missing evidence argument becomes an empty case-insensitive dictionary, so Evidence is
        // never null on these findings.
        return new Finding
        {
            RuleId = ruleId,
            RuleVersion = Version,
            Status = status,
            Severity = severity,
            Message = message,
            Expected = expected,
            Actual = actual,
            AssetPaths = [asset.FullPath],
            Evidence = evidence ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Doubles are rounded to three decimals with invariant culture, and per-channel RMS values are
    /// comma-joined in list order.
    /// </summary>
    private static Dictionary<string, string> Evidence(AudioAnalysisRecord analysis)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sampleRate"] = analysis.SampleRate.ToString(CultureInfo.InvariantCulture),
            ["channels"] = analysis.Channels.ToString(CultureInfo.InvariantCulture),
            ["durationSeconds"] = analysis.DurationSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            ["peakDbFs"] = analysis.PeakDbFs.ToString("0.###", CultureInfo.InvariantCulture),
            ["channelRmsDbFs"] = string.Join(",", analysis.ChannelRmsDbFs.Select(value => value.ToString("0.###", CultureInfo.InvariantCulture))),
            ["proxyCacheHit"] = analysis.ProxyCacheHit.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Shared formatters use invariant culture with at most three decimals and no trailing zeros,
    /// so 3.0 prints as "3" and -0.1250 prints as "-0.125".
    /// </summary>
    private static string Db(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Percent(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "%";
    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + " s";
}

public sealed class VoiceActivityHealthRule : IScanRule
{
    public string Id => "RP.VAD.HEALTH";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        var expectations = context.Project.Expectations.VoiceActivity;
        if (!expectations.Enabled) return Array.Empty<Finding>();
        var findings = new List<Finding>();
        foreach (var asset in context.Assets.Where(HasAudio))
        {
            if (!string.IsNullOrWhiteSpace(asset.VoiceActivityError))
            {
                findings.Add(Create(FindingStatus.Unknown, FindingSeverity.High,
                    "Voice activity could not be analyzed.", "configured local voice activity detector",
                    asset.VoiceActivityError, asset));
                continue;
            }
            var result = asset.VoiceActivity;
            // Unlike the audio-quality rule, a missing result is reported as Unknown rather than
            // skipped.
            if (result is null)
            {
                findings.Add(Create(FindingStatus.Unknown, FindingSeverity.High,
                    "Voice activity analysis did not return a result.", "detector result", "missing", asset));
                continue;
            }
            // A blank model version or malformed segments gives Unknown instead of a speech
            // judgement.
            if (string.IsNullOrWhiteSpace(result.ModelVersion) || !ValidSegments(result.Segments))
            {
                findings.Add(Create(FindingStatus.Unknown, FindingSeverity.High,
                    "Voice activity detector returned invalid or unordered evidence.",
                    "ordered, non-overlapping segments with confidence between 0 and 1",
                    $"model={result.ModelVersion}, segments={result.Segments.Count.ToString(CultureInfo.InvariantCulture)}", asset));
                continue;
            }
            // An empty but valid segment list reaches this check and gives a Warning reading "0 of
            // 0 segments".
            if (result.Segments.Count(segment => segment.Confidence >= expectations.MinimumConfidence) == 0)
            {
                findings.Add(Create(FindingStatus.Warning, FindingSeverity.High,
                    "No high-confidence speech regions were detected.",
                    "at least one segment at confidence >= " + expectations.MinimumConfidence.ToString("0.###", CultureInfo.InvariantCulture),
                    "0 of " + result.Segments.Count.ToString(CultureInfo.InvariantCulture) + " segments", asset));
            }
        }
        return findings;
    }

    private static bool HasAudio(AssetRecord asset)
    {
        return asset.Kind == AssetKind.Audio || asset.Media?.Streams.Any(stream => stream.CodecType == "audio") == true;
    }

    /// <summary>
    /// Each segment must be finite, start at or after zero, have positive length, keep confidence
    /// within 0 to 1, and begin no earlier than the previous end. Touching segments such as 0–1.5
    /// then 1.5–3 pass, while 0–2 then 1.5–3 fails. An empty list is valid.
    /// </summary>
    private static bool ValidSegments(IReadOnlyList<VoiceActivitySegment> segments)
    {
        // Starting at zero means the first segment only needs a non-negative start.
        double previousEnd = 0;
        foreach (var segment in segments)
        {
            if (!double.IsFinite(segment.StartSeconds) || !double.IsFinite(segment.EndSeconds) ||
                !double.IsFinite(segment.Confidence) || segment.StartSeconds < 0 ||
                segment.EndSeconds <= segment.StartSeconds || segment.Confidence is < 0 or > 1 ||
                segment.StartSeconds < previousEnd)
            {
                return false;
            }
            previousEnd = segment.EndSeconds;
        }
        return true;
    }

    private Finding Create(FindingStatus status, FindingSeverity severity, string message,
        string expected, string actual, AssetRecord asset)
    {
        // Every finding from this rule carries the single id RP.VAD.HEALTH; only the message,
        // expected and actual texts tell the cases apart.
        return new Finding
        {
            RuleId = Id,
            RuleVersion = Version,
            Status = status,
            Severity = severity,
            Message = message,
            Expected = expected,
            Actual = actual,
            AssetPaths = [asset.FullPath]
        };
    }
}
