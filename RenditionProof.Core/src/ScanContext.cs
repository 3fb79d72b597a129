namespace RenditionProof.Core;

/// <summary>
/// What every rule sees: the project, the analyzed assets and the previous scan, if one was loaded.
/// </summary>
public sealed record ScanContext(
    ProjectSpec Project,
    IReadOnlyList<AssetRecord> Assets,
    ScanResult? PreviousScan,
    CancellationToken CancellationToken);
