/*
 * Holds the watch state that is saved between passes: a schema number, the engine version, and one
 * entry per processed manifest.
 */
namespace RenditionProof.Core;

public sealed class WatchStateDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string EngineVersion { get; set; } = RenditionProofVersion.Current;
    /// <summary>
    /// The intake processor keeps at most one entry per manifest path. Each entry records the hash
    /// that was last processed, so an unchanged file is skipped.
    /// </summary>
    public List<WatchStateEntry> Entries { get; set; } = [];
}

public sealed class WatchStateEntry
{
    public string ManifestPath { get; set; } = string.Empty;
    public string ManifestSha256 { get; set; } = string.Empty;
    public long ManifestSizeBytes { get; set; }
    public DateTimeOffset ManifestLastWriteTimeUtc { get; set; }
    public DateTimeOffset ProcessedAtUtc { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public WatchIntakeOutcome Outcome { get; set; }
    public string? Error { get; set; }
}
