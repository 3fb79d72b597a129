/*
 * Flags renditions that were expected to change since a previous scan but whose current assets
 * have the same SHA-256 as before. With no previous scan path configured it returns nothing. If
 * the path is set but the scan is absent, it returns a single Unknown finding. Otherwise it
 * indexes previous assets by source id and relative path and warns once per matching unchanged
 * asset.
 */
namespace RenditionProof.Core;

public sealed class PreviousScanRule : IScanRule
{
    public string Id => "RP.VERSION.PREVIOUS";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        if (string.IsNullOrWhiteSpace(context.Project.PreviousScanPath))
        {
            return Array.Empty<Finding>();
        }

        // A configured path with no loaded scan is reported as Unknown rather than as a pass,
        // because the comparison cannot run.
        if (context.PreviousScan is null)
        {
            return new[]
            {
                new Finding
                {
                    RuleId = Id,
                    RuleVersion = Version,
                    Status = FindingStatus.Unknown,
                    Severity = FindingSeverity.Medium,
                    Message = "The configured previous scan could not be loaded.",
                    Expected = context.Project.PreviousScanPath,
                    Actual = "unavailable"
                }
            };
        }

        // Keys compare case-insensitively, and only the first previous asset per key is kept, so
        // duplicate keys cannot make ToDictionary throw.
        var previous = context.PreviousScan.Assets
            .GroupBy(Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var findings = new List<Finding>();
        foreach (var rendition in context.Project.Renditions.Where(value => value.ExpectChangedFromPrevious))
        {
            var currentAssets = context.Assets.Where(asset => asset.SourceId == rendition.Id);
            foreach (var asset in currentAssets)
            {
                // Assets new since the previous scan, or whose hash differs (case ignored), are
                // skipped; only an exact hash match produces a warning.
                if (!previous.TryGetValue(Key(asset), out var previousAsset)
                    || !string.Equals(asset.Sha256, previousAsset.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                findings.Add(new Finding
                {
                    RuleId = Id,
                    RuleVersion = Version,
                    Status = FindingStatus.Warning,
                    Severity = FindingSeverity.High,
                    Message = $"Rendition '{rendition.Id}' was expected to change but is byte-identical to the previous approved scan.",
                    Expected = "changed asset",
                    Actual = "unchanged SHA-256",
                    AssetPaths = [asset.FullPath],
                    Evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["sha256"] = asset.Sha256
                    }
                });
            }
        }
        return findings;
    }

    /// <summary>
    /// For example, source "hero" and path "a/b.png" give the key "hero|a/b.png".
    /// </summary>
    private static string Key(AssetRecord asset)
        => $"{asset.SourceId}|{asset.RelativePath}";
}
