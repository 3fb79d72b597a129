/*
 * Three stateless scan rules each read the context's asset list and return one finding per
 * offending asset or group. They flag media whose metadata probe reported an error, files of zero
 * bytes, and non-master audio or video whose SHA-256 digest is shared across different rendition
 * slots. An empty asset list yields an empty result from each.
 */
namespace RenditionProof.Core;

public sealed class ProbeHealthRule : IScanRule
{
    public string Id => "RP.MEDIA.PROBE";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        // Only video and audio assets are checked. A blank or whitespace-only ProbeError counts as
        // a successful probe, and the error text itself becomes the Actual value.
        return context.Assets
            .Where(asset => asset.Kind is AssetKind.Video or AssetKind.Audio)
            .Where(asset => !string.IsNullOrWhiteSpace(asset.ProbeError))
            .Select(asset => new Finding
            {
                RuleId = Id,
                RuleVersion = Version,
                Status = FindingStatus.Warning,
                Severity = FindingSeverity.High,
                Message = "Media metadata could not be inspected.",
                Expected = "valid ffprobe metadata",
                Actual = asset.ProbeError!,
                AssetPaths = [asset.FullPath]
            })
            .ToList();
    }
}

public sealed class EmptyAssetRule : IScanRule
{
    public string Id => "RP.ASSET.EMPTY";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        // Applies to every asset kind, masters included; any positive size passes.
        return context.Assets.Where(asset => asset.SizeBytes == 0)
            .Select(asset => new Finding
            {
                RuleId = Id,
                RuleVersion = Version,
                Status = FindingStatus.Fail,
                Severity = FindingSeverity.Critical,
                Message = "The delivery asset is empty.",
                Expected = "file size greater than zero bytes",
                Actual = "0 bytes",
                AssetPaths = [asset.FullPath]
            })
            .ToList();
    }
}

public sealed class DuplicateHashRule : IScanRule
{
    public string Id => "RP.ASSET.DUPLICATE";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        var findings = new List<Finding>();
        // Hashes are grouped ignoring case, and empty hashes are left out so unhashed files never
        // pair up. A group is reported only when it spans at least two distinct SourceIds, so two
        // copies under "fr" and "FR" raise nothing because those ids compare equal.
        foreach (var group in context.Assets
            .Where(asset => !asset.IsMaster && asset.Kind is AssetKind.Video or AssetKind.Audio && asset.Sha256.Length > 0)
            .GroupBy(asset => asset.Sha256, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(asset => asset.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
        {
            // Sorting by SourceId fixes the order of both Actual and AssetPaths, so the two lists
            // line up entry by entry.
            var assets = group.OrderBy(asset => asset.SourceId, StringComparer.OrdinalIgnoreCase).ToList();
            findings.Add(new Finding
            {
                RuleId = Id,
                RuleVersion = Version,
                Status = FindingStatus.Warning,
                Severity = FindingSeverity.High,
                Message = "Different rendition slots contain byte-identical media.",
                Expected = "distinct localized media or an explicitly approved duplicate",
                Actual = string.Join(", ", assets.Select(asset => asset.SourceId)),
                AssetPaths = assets.Select(asset => asset.FullPath).ToList(),
                Evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["sha256"] = group.Key
                }
            });
        }
        return findings;
    }
}
