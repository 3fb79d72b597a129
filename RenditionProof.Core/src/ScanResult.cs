namespace RenditionProof.Core;

public sealed class Finding
{
    public string RuleId { get; set; } = string.Empty;

    public int RuleVersion { get; set; } = 1;

    public FindingStatus Status { get; set; }

    public FindingSeverity Severity { get; set; }

    public string Message { get; set; } = string.Empty;

    public string? Expected { get; set; }

    public string? Actual { get; set; }

    public List<string> AssetPaths { get; set; } = [];

    /// <summary>
    /// Evidence keys are looked up ignoring case, so keys differing only in case overwrite each
    /// other.
    /// </summary>
    public Dictionary<string, string> Evidence { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ScanResult
{
    /// <summary>
    /// Schema version of the serialized scan record; readers of older baselines may see a different
    /// number.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;

    public string EngineVersion { get; set; } = RenditionProofVersion.Current;

    public DateTimeOffset StartedAtUtc { get; set; }

    public DateTimeOffset CompletedAtUtc { get; set; }

    public string ProjectName { get; set; } = string.Empty;

    public List<AssetRecord> Assets { get; set; } = [];

    public List<Finding> Findings { get; set; } = [];

    public FindingRegressionSummary? Regression { get; set; }

    public ScanSummary Summary { get; set; } = new();

    public ScanProvenanceRecord Provenance { get; set; } = new();
}

/// <summary>
/// The four counts summarize Items by change kind; the baseline hash and engine version identify
/// which earlier scan was compared.
/// </summary>
public sealed class FindingRegressionSummary
{
    public string BaselinePath { get; set; } = string.Empty;

    public string BaselineSha256 { get; set; } = string.Empty;

    public DateTimeOffset BaselineCompletedAtUtc { get; set; }

    public string BaselineEngineVersion { get; set; } = string.Empty;

    public int NewCount { get; set; }

    public int StatusChangedCount { get; set; }

    public int PersistentCount { get; set; }

    public int ResolvedCount { get; set; }

    public List<FindingRegressionItem> Items { get; set; } = [];
}

/// <summary>
/// One entry per finding change against the baseline; Previous values are null for new findings and
/// Current values null for resolved ones.
/// </summary>
public sealed class FindingRegressionItem
{
    public FindingRegressionChange Change { get; set; }

    public string RuleId { get; set; } = string.Empty;

    public int RuleVersion { get; set; }

    public FindingStatus? PreviousStatus { get; set; }

    public FindingStatus? CurrentStatus { get; set; }

    public FindingSeverity? PreviousSeverity { get; set; }

    public FindingSeverity? CurrentSeverity { get; set; }

    public string? PreviousMessage { get; set; }

    public string? CurrentMessage { get; set; }

    public List<string> AssetKeys { get; set; } = [];
}

public sealed class ScanProvenanceRecord
{
    public string HostApplication { get; set; } = string.Empty;

    public string OperatingSystem { get; set; } = string.Empty;

    public string ProcessArchitecture { get; set; } = string.Empty;

    public string FrameworkDescription { get; set; } = string.Empty;

    public string ConfigurationSha256 { get; set; } = string.Empty;

    public ToolProvenanceRecord Ffprobe { get; set; } = new();

    public ToolProvenanceRecord Ffmpeg { get; set; } = new();

    public List<RuleProvenanceRecord> Rules { get; set; } = [];

    public List<string> VoiceActivityModels { get; set; } = [];
}

public sealed class ToolProvenanceRecord
{
    public string Command { get; set; } = string.Empty;

    public string? ResolvedPath { get; set; }

    public string? Version { get; set; }

    public string? Error { get; set; }
}

public sealed class RuleProvenanceRecord
{
    public string Id { get; set; } = string.Empty;

    public int Version { get; set; }
}

public sealed class ScanSummary
{
    public FindingStatus Status { get; set; }

    public int AssetCount { get; set; }

    public int FailCount { get; set; }

    public int WarningCount { get; set; }

    public int UnknownCount { get; set; }

    /// <summary>
    /// Counts are recomputed from the current Findings and Assets lists, so call this after both
    /// are final; a summary taken earlier goes stale.
    /// </summary>
    public static ScanSummary From(ScanResult result)
    {
        // Findings with Pass status are not counted anywhere in the summary.
        var failCount = result.Findings.Count(
            finding => finding.Status == FindingStatus.Fail);
        var warningCount = result.Findings.Count(
            finding => finding.Status == FindingStatus.Warning);
        var unknownCount = result.Findings.Count(
            finding => finding.Status == FindingStatus.Unknown);

        // Precedence is Fail over Warning over Unknown; Pass only when no finding has any of those
        // three statuses, including when there are no findings at all.
        var status = failCount > 0
            ? FindingStatus.Fail
            : warningCount > 0
                ? FindingStatus.Warning
                : unknownCount > 0
                    ? FindingStatus.Unknown
                    : FindingStatus.Pass;

        // AssetCount counts asset records, not findings, so it can be larger or smaller than the
        // finding totals.
        return new ScanSummary
        {
            Status = status,
            AssetCount = result.Assets.Count,
            FailCount = failCount,
            WarningCount = warningCount,
            UnknownCount = unknownCount
        };
    }
}
