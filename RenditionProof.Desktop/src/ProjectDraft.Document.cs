/*
 * Holds a project draft as settable properties: a type tag, schema version, save time, file paths,
 * rendition text and specs, and expectation settings.
 */
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public sealed class ProjectDraftDocument
{
    public const string OwnedDocumentType = "RenditionProof.ProjectDraft";
    /// <summary>
    /// Starts as OwnedDocumentType but remains settable.
    /// </summary>
    public string DocumentType { get; set; } = OwnedDocumentType;
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Defaults to the creation time of the instance in UTC, unless set later.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? SourceProjectPath { get; set; }
    /// <summary>
    /// Null is a third state beside true and false.
    /// </summary>
    public bool? Confirmed { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ManifestPath { get; set; } = string.Empty;
    public string MasterPath { get; set; } = string.Empty;
    public string RenditionsText { get; set; } = string.Empty;
    public bool UsesDetachedRenditions { get; set; }
    public string PreviousScanPath { get; set; } = string.Empty;
    public List<RenditionSpec> RenditionRecords { get; set; } = new();
    public List<RenditionSpec> RenditionMetadata { get; set; } = new();
    public ProjectExpectations Settings { get; set; } = new();
    public string? OriginalMasterPath { get; set; }
    public InputKind OriginalMasterKind { get; set; }
}
