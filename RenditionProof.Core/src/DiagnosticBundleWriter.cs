/*
 * Declares the data behind a diagnostic bundle: the options a caller supplies, and a document
 * holding collection policy, runtime facts, a preference summary and a list of checks. Properties
 * are init-only and mostly have defaults. A document built with an object initializer therefore
 * already holds the runtime details and a policy marking collection as local-only with redacted
 * paths.
 */
using System.Runtime.InteropServices;

namespace RenditionProof.Core;

public sealed class DiagnosticBundleOptions
{
    /// <summary>
    /// Marked required, so every object initializer must set it. The other options fall back to
    /// defaults such as the ffprobe and ffmpeg command names.
    /// </summary>
    public required string OutputPath { get; init; }
    public string FfprobeCommand { get; init; } = "ffprobe";
    public string FfmpegCommand { get; init; } = "ffmpeg";
    public string? VoiceActivityPluginPath { get; init; }
    public string? VoiceActivityModelPath { get; init; }
    public string? VoiceActivityDetectorType { get; init; }
    public bool RequireVoiceActivity { get; init; }
    public string? ApplicationDirectory { get; init; }
    public string? PreferencesPath { get; init; }
    public UserPreferences? Preferences { get; init; }
}

public sealed class DiagnosticBundleDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string Product { get; init; } = "RenditionProof";
    public string ProductVersion { get; init; } = RenditionProofVersion.Current;
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public DiagnosticCollectionPolicy CollectionPolicy { get; init; } = new();
    public DiagnosticRuntimeInfo Runtime { get; init; } = new();
    public DiagnosticPreferenceSummary Preferences { get; init; } = new();
    public IReadOnlyList<DiagnosticCheck> Checks { get; init; } = [];
}

public sealed class DiagnosticCollectionPolicy
{
    /// <summary>
    /// These flags and the ExcludedData list are plain values fixed at construction; these types
    /// only record them.
    /// </summary>
    public bool LocalOnly { get; init; } = true;
    public bool SourceMediaRead { get; init; }
    public bool SensitivePathsRedacted { get; init; } = true;
    public IReadOnlyList<string> ExcludedData { get; init; } = ["source media", "project manifests", "scan reports and evidence", "license secrets", "user and machine names"];
}

public sealed class DiagnosticRuntimeInfo
{
    /// <summary>
    /// Each default is read from the running process when the object is constructed. Architecture
    /// enum names are lower-cased, so X64 becomes x64.
    /// </summary>
    public string OperatingSystem { get; init; } = RuntimeInformation.OSDescription;
    public string OsArchitecture { get; init; } = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    public string ProcessArchitecture { get; init; } = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    public string FrameworkDescription { get; init; } = RuntimeInformation.FrameworkDescription;
    public int ProcessorCount { get; init; } = Environment.ProcessorCount;
}

public sealed class DiagnosticPreferenceSummary
{
    /// <summary>
    /// The ffprobe and ffmpeg defaults match those in DiagnosticBundleOptions. SettingsSource reads
    /// default until it is set.
    /// </summary>
    public string SettingsSource { get; init; } = "default";
    public bool LoadWarning { get; init; }
    public string FfprobeCommand { get; init; } = "ffprobe";
    public string FfmpegCommand { get; init; } = "ffmpeg";
    public string ReportAccentColor { get; init; } = "#175CD3";
    public string? RecentProjectPath { get; init; }
    public string? StudioName { get; init; }
}
