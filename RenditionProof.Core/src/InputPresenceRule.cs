namespace RenditionProof.Core;

/// <summary>
/// Checks that every input holds supported media and that each comparison has one clear pair: an
/// input with no supported asset fails, an unconfirmed rendition is Unknown until its mapping is
/// confirmed, and a master or confirmed rendition with several primary candidates is Unknown.
/// A missing input path is left to the discovery finding.
/// </summary>
public sealed class InputPresenceRule : IScanRule
{
    public string Id => "RP.INPUT.PRESENCE";
    public int Version => 1;

    public IReadOnlyList<Finding> Evaluate(ScanContext context)
    {
        var findings = new List<Finding>();
        var master = context.Project.Master;
        Check("master", null, master.Path, master.Kind, true, context.Assets.Where(asset => asset.IsMaster), findings);
        foreach (var rendition in context.Project.Renditions)
        {
            Check(rendition.Id, rendition, rendition.Path, rendition.Kind, rendition.Confirmed,
                context.Assets.Where(asset => !asset.IsMaster && asset.SourceId == rendition.Id), findings);
        }
        return findings;
    }

    private void Check(string sourceId, RenditionSpec? rendition, string path, InputKind kind, bool confirmed, IEnumerable<AssetRecord> assets, List<Finding> findings)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        var inputAssets = assets.ToList();
        if (inputAssets.All(asset => asset.Kind == AssetKind.Unknown))
        {
            findings.Add(Create(Id, FindingStatus.Fail, FindingSeverity.Critical, $"Input '{sourceId}' contains no supported video, audio or subtitle asset.",
                "at least one supported delivery asset", $"{inputAssets.Count} unsupported file(s)", [path]));
            return;
        }
        if (!confirmed)
        {
            findings.Add(Create(Id, FindingStatus.Unknown, FindingSeverity.Medium, $"Rendition '{sourceId}' has not been confirmed against the master.",
                "confirmed rendition mapping", $"unconfirmed locale {rendition?.Locale}", [path]));
            return;
        }
        var candidates = AssetPairing.PrimaryCandidates(kind, inputAssets);
        if (candidates.Count > 1)
        {
            findings.Add(Create("RP.PAIRING.AMBIGUOUS", FindingStatus.Unknown, FindingSeverity.High, $"Input '{sourceId}' has {candidates.Count} primary media candidates.",
                "one primary media file", string.Join(", ", candidates.Select(asset => asset.RelativePath)), candidates.Select(asset => asset.FullPath).ToList()));
        }
    }

    private Finding Create(string ruleId, FindingStatus status, FindingSeverity severity, string message, string expected, string actual, List<string> paths) => new()
    {
        RuleId = ruleId,
        RuleVersion = Version,
        Status = status,
        Severity = severity,
        Message = message,
        Expected = expected,
        Actual = actual,
        AssetPaths = paths
    };
}
