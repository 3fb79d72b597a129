/*
 * Mutable data types describe a proofing project: one master input, a list of renditions each with
 * a locale and path, an optional earlier scan path, and expectations holding tolerances and audio
 * and voice thresholds. Reference properties start with non-null defaults, so a freshly
 * constructed spec holds empty strings, an empty list and default expectation objects rather than
 * nulls. ProjectValidationIssue pairs a code, severity and property name with a message.
 */
namespace RenditionProof.Core;

public enum ProjectValidationSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Being a record, two issues with the same code, severity, property and message compare equal.
/// </summary>
public sealed record ProjectValidationIssue(
    string Code,
    ProjectValidationSeverity Severity,
    string Property,
    string Message);

public sealed class ProjectSpec
{
    public int SchemaVersion { get; set; } = 1;

    public string Name { get; set; } = string.Empty;

    public InputSpec Master { get; set; } = new();

    public List<RenditionSpec> Renditions { get; set; } = [];

    /// <summary>
    /// Unlike the other strings in these types, it has no default, so it stays null unless set.
    /// </summary>
    public string? PreviousScanPath { get; set; }

    public ProjectExpectations Expectations { get; set; } = new();
}

public sealed class InputSpec
{
    public string Path { get; set; } = string.Empty;

    public InputKind Kind { get; set; }
}

/// <summary>
/// A rendition is compared with the master only once its mapping is confirmed.
/// </summary>
public sealed class RenditionSpec
{
    public string Id { get; set; } = string.Empty;

    public string Locale { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public InputKind Kind { get; set; }

    public bool Confirmed { get; set; }

    public bool ExpectChangedFromPrevious { get; set; }
}

/// <summary>
/// A null stream count turns that check off; audio and voice checks are off by default.
/// </summary>
public sealed class ProjectExpectations
{
    public double DurationToleranceSeconds { get; set; } = 0.5;

    public int? VideoStreamCount { get; set; }

    public int? AudioStreamCount { get; set; }

    public int? SubtitleStreamCount { get; set; }

    public bool RequireAudioLanguageTag { get; set; }

    public AudioQualityExpectations AudioQuality { get; set; } = new();

    public VoiceActivityExpectations VoiceActivity { get; set; } = new();
}

public sealed class AudioQualityExpectations
{
    public bool Enabled { get; set; }

    /// <summary>
    /// These levels are in dBFS, where full scale is 0, so the -60 silence threshold lies well
    /// below the -0.1 clipping threshold.
    /// </summary>
    public double SilenceThresholdDbFs { get; set; } = -60;

    public double LongSilenceSeconds { get; set; } = 2;

    public double HeadTailSilenceSeconds { get; set; } = 1;

    public double ClippingThresholdDbFs { get; set; } = -0.1;

    /// <summary>
    /// Read as a percentage, the default 0.01 allows one clipped sample in every 10,000.
    /// </summary>
    public double MaxClippedSamplePercent { get; set; } = 0.01;

    public double MaxChannelBalanceDb { get; set; } = 3;
}

public sealed class VoiceActivityExpectations
{
    public bool Enabled { get; set; }

    public double MinimumConfidence { get; set; } = 0.6;

    public double GlobalOffsetToleranceSeconds { get; set; } = 0.25;

    public double BoundaryToleranceSeconds { get; set; } = 0.5;

    public double MissingSpeechRegionSeconds { get; set; } = 1;

    public double DriftToleranceSeconds { get; set; } = 0.5;

    public double MinimumAlignmentCoverage { get; set; } = 0.6;

    public double MinimumSpeechOverlapRatio { get; set; } = 0.5;
}
