/*
 * Validates a project in one pass and collects every problem as an issue instead of stopping at
 * the first. Validate checks the schema version, name and master path, then each rendition, and
 * then hands the expectations to ValidateExpectations. The numeric helpers all call Finite first,
 * so a NaN or infinite value gets a single NOT_FINITE issue and no range issue. Error and Warning
 * issues go into the same list, and the result is built from that list in the order the values
 * were checked.
 */
using System.Globalization;

namespace RenditionProof.Core;

/// <summary>
/// Checks a project's values. Each issue's Property is the manifest path of the value, such as
/// "name", "renditions[0].id" or "expectations.audioQuality.silenceThresholdDbFs", the same keys
/// the scan settings window shows its field errors under.
/// </summary>
public static class ProjectManifestValidator
{
    /// <summary>
    /// Example: two renditions with ids "fr" and "FR" give one DUPLICATE_ID issue under
    /// "renditions[1].id", and none under "renditions[0].id".
    /// </summary>
    public static ProjectValidationResult Validate(ProjectSpec project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var issues = new List<ProjectValidationIssue>();
        // A wrong version is recorded but does not end validation, so the remaining fields are
        // still checked and reported.
        if (project.SchemaVersion != 1)
        {
            issues.Add(Error("SCHEMA_VERSION", "schemaVersion", $"Schema version {project.SchemaVersion} is not supported; expected 1."));
        }

        if (string.IsNullOrWhiteSpace(project.Name))
        {
            issues.Add(Error("REQUIRED", "name", "Project name is required."));
        }

        if (string.IsNullOrWhiteSpace(project.Master.Path))
        {
            issues.Add(Error("REQUIRED", "master.path", "Master path is required."));
        }

        // Ids compare case-insensitively, so "fr" and "FR" are the same rendition.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < project.Renditions.Count; index++)
        {
            var rendition = project.Renditions[index];
            var prefix = $"renditions[{index}]";
            // A blank id is never added to the set, so blank ids give a REQUIRED issue each and
            // never a DUPLICATE_ID.
            if (string.IsNullOrWhiteSpace(rendition.Id))
            {
                issues.Add(Error("REQUIRED", prefix + ".id", "Rendition id is required."));
            }
            else if (!ids.Add(rendition.Id))
            {
                // HashSet.Add returns false only for an id seen earlier, so the first use passes
                // and each later repeat is reported.
                issues.Add(Error("DUPLICATE_ID", prefix + ".id", $"Rendition id '{rendition.Id}' is used more than once."));
            }

            if (string.IsNullOrWhiteSpace(rendition.Locale))
            {
                issues.Add(Error("REQUIRED", prefix + ".locale", "Rendition locale is required."));
            }

            if (string.IsNullOrWhiteSpace(rendition.Path))
            {
                issues.Add(Error("REQUIRED", prefix + ".path", "Rendition path is required."));
            }

            // An unconfirmed rendition is still scanned, but not compared with the master.
            if (!rendition.Confirmed)
            {
                // This is the only issue built without Error(), so it is the only one with Warning
                // severity.
                issues.Add(new ProjectValidationIssue(
                    "UNCONFIRMED",
                    ProjectValidationSeverity.Warning,
                    prefix + ".confirmed",
                    "Rendition mapping is not confirmed, so it is not compared with the master."));
            }
        }

        // Expectation issues come after all rendition issues, so the list follows the manifest's
        // order.
        ValidateExpectations(project.Expectations, issues);
        return new ProjectValidationResult(issues);
    }

    /// <summary>
    /// The expectation rules alone, shared with scan policy files, whose expectations sit under
    /// the same "expectations" key. Every value is checked whether or not its check is enabled.
    /// </summary>
    internal static void ValidateExpectations(ProjectExpectations expectations, List<ProjectValidationIssue> issues)
    {
        NonNegative(issues, "expectations.durationToleranceSeconds", expectations.DurationToleranceSeconds);
        StreamCount(issues, "expectations.videoStreamCount", expectations.VideoStreamCount);
        StreamCount(issues, "expectations.audioStreamCount", expectations.AudioStreamCount);
        StreamCount(issues, "expectations.subtitleStreamCount", expectations.SubtitleStreamCount);

        var audio = expectations.AudioQuality;
        DbFs(issues, "expectations.audioQuality.silenceThresholdDbFs", audio.SilenceThresholdDbFs);
        NonNegative(issues, "expectations.audioQuality.longSilenceSeconds", audio.LongSilenceSeconds);
        NonNegative(issues, "expectations.audioQuality.headTailSilenceSeconds", audio.HeadTailSilenceSeconds);
        DbFs(issues, "expectations.audioQuality.clippingThresholdDbFs", audio.ClippingThresholdDbFs);
        // A percentage; for example, 150 gives OUT_OF_RANGE with "Must be between 0 and 100.", and
        // 0 and 100 themselves pass.
        Range(issues, "expectations.audioQuality.maxClippedSamplePercent", audio.MaxClippedSamplePercent, 100);
        NonNegative(issues, "expectations.audioQuality.maxChannelBalanceDb", audio.MaxChannelBalanceDb);

        var voice = expectations.VoiceActivity;
        // Ratios top out at 1; for example, 1.2 gives "Must be between 0 and 1.".
        Range(issues, "expectations.voiceActivity.minimumConfidence", voice.MinimumConfidence, 1);
        NonNegative(issues, "expectations.voiceActivity.globalOffsetToleranceSeconds", voice.GlobalOffsetToleranceSeconds);
        NonNegative(issues, "expectations.voiceActivity.boundaryToleranceSeconds", voice.BoundaryToleranceSeconds);
        NonNegative(issues, "expectations.voiceActivity.missingSpeechRegionSeconds", voice.MissingSpeechRegionSeconds);
        NonNegative(issues, "expectations.voiceActivity.driftToleranceSeconds", voice.DriftToleranceSeconds);
        Range(issues, "expectations.voiceActivity.minimumAlignmentCoverage", voice.MinimumAlignmentCoverage, 1);
        Range(issues, "expectations.voiceActivity.minimumSpeechOverlapRatio", voice.MinimumSpeechOverlapRatio, 1);
    }

    /// <summary>
    /// Zero passes, -0.5 gives NEGATIVE, and NaN gives only NOT_FINITE.
    /// </summary>
    private static void NonNegative(List<ProjectValidationIssue> issues, string property, double value)
    {
        // The && short-circuits, so the sign is tested only after Finite has accepted the value.
        if (Finite(issues, property, value) && value < 0)
        {
            issues.Add(Error("NEGATIVE", property, "Must be zero or greater."));
        }
    }

    /// <summary>
    /// Ratios use maximum 1, percentages maximum 100; the minimum is always 0.
    /// </summary>
    private static void Range(List<ProjectValidationIssue> issues, string property, double value, double maximum)
    {
        if (Finite(issues, property, value) && (value < 0 || value > maximum))
        {
            // Uses invariant culture so the maximum is written the same way under every current
            // culture.
            issues.Add(Error("OUT_OF_RANGE", property, string.Create(CultureInfo.InvariantCulture, $"Must be between 0 and {maximum}.")));
        }
    }

    /// <summary>
    /// Levels are relative to digital full scale, so 0 dBFS is the highest possible value.
    /// </summary>
    private static void DbFs(List<ProjectValidationIssue> issues, string property, double value)
    {
        // 0 and any negative level pass; for example, 3 gives ABOVE_FULL_SCALE.
        if (Finite(issues, property, value) && value > 0)
        {
            issues.Add(Error("ABOVE_FULL_SCALE", property, "Must be 0 dBFS or lower."));
        }
    }

    /// <summary>
    /// The int? comparison is lifted, so null &lt; 0 is false and a null count adds no issue; only
    /// a negative value adds one.
    /// </summary>
    private static void StreamCount(List<ProjectValidationIssue> issues, string property, int? value)
    {
        // Null turns the stream count check off.
        if (value < 0)
        {
            issues.Add(Error("NEGATIVE", property, "Stream count must be zero or greater, or blank."));
        }
    }

    /// <summary>
    /// Returns false after adding NOT_FINITE, which tells the caller to skip its own bound check.
    /// </summary>
    private static bool Finite(List<ProjectValidationIssue> issues, string property, double value)
    {
        if (double.IsFinite(value)) return true;
        issues.Add(Error("NOT_FINITE", property, "Must be a finite number."));
        return false;
    }

    /// <summary>
    /// Every issue made here has Error severity.
    /// </summary>
    private static ProjectValidationIssue Error(string code, string property, string message) =>
        new(code, ProjectValidationSeverity.Error, property, message);
}
