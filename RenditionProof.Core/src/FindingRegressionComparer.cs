/*
 * Compares a current scan with a baseline scan and classifies each non-passing finding as
 * persistent, status-changed, new or resolved. Findings from both scans are grouped under a key
 * made of rule id, rule version and a case-insensitive signature of their asset keys. An asset's
 * full path is translated to its source id plus its relative path, so the same asset can match
 * across scans. Within a key, entries with equal status are paired first, the rest are paired by
 * position as status changes, and any surplus on one side becomes new or resolved. The sorted
 * items and their counts form the summary, together with the baseline's path, hash, engine version
 * and completion time.
 */
namespace RenditionProof.Core;

public static class FindingRegressionComparer
{
    public static FindingRegressionSummary Compare(
        ScanResult current,
        ScanResult baseline,
        string baselinePath,
        string baselineSha256)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentException.ThrowIfNullOrWhiteSpace(baselinePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(baselineSha256);

        // Uri.IsHexDigit accepts either letter case, and the summary stores the hash lowercased.
        if (baselineSha256.Length != 64
            || baselineSha256.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException(
                "Baseline SHA-256 must contain exactly 64 hexadecimal characters.",
                nameof(baselineSha256));
        }

        // Each scan gets its own map because the same asset may sit at a different full path in
        // each run.
        var currentAssetMap = CreateAssetMap(current.Assets);
        var baselineAssetMap = CreateAssetMap(baseline.Assets);
        var currentGroups = Group(current.Findings, currentAssetMap);
        var baselineGroups = Group(baseline.Findings, baselineAssetMap);
        var items = new List<FindingRegressionItem>();

        // The final sort is stable, so this key order still decides the order of items that tie on
        // change, rule id and asset text, such as two versions of one rule.
        foreach (var key in currentGroups.Keys
            .Concat(baselineGroups.Keys)
            .Distinct()
            .OrderBy(static key => key.RuleId, StringComparer.Ordinal)
            .ThenBy(static key => key.RuleVersion)
            .ThenBy(static key => key.AssetSignature, StringComparer.OrdinalIgnoreCase))
        {
            // Each lookup returns the grouped list itself, so the entries PairSameStatuses removes
            // are gone before the positional pairing below. A key found on one side only gets a
            // fresh empty list for the other.
            var currentEntries = currentGroups.GetValueOrDefault(key, []);
            var baselineEntries = baselineGroups.GetValueOrDefault(key, []);
            PairSameStatuses(key, currentEntries, baselineEntries, items);

            // For example, if a key has two unmatched current entries and one unmatched baseline
            // entry, that yields one StatusChanged item and one New item.
            var changedCount = Math.Min(currentEntries.Count, baselineEntries.Count);
            for (var index = 0; index < changedCount; index++)
            {
                items.Add(CreateItem(
                    FindingRegressionChange.StatusChanged,
                    key,
                    baselineEntries[index],
                    currentEntries[index]));
            }

            items.AddRange(currentEntries.Skip(changedCount).Select(entry => CreateItem(
                FindingRegressionChange.New,
                key,
                null,
                entry)));
            items.AddRange(baselineEntries.Skip(changedCount).Select(entry => CreateItem(
                FindingRegressionChange.Resolved,
                key,
                entry,
                null)));
        }

        // Change sorts by its underlying enum value.
        items = items
            .OrderBy(static item => item.Change)
            .ThenBy(static item => item.RuleId, StringComparer.Ordinal)
            .ThenBy(static item => string.Join('\n', item.AssetKeys), StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new FindingRegressionSummary
        {
            BaselinePath = Path.GetFullPath(baselinePath),
            BaselineSha256 = baselineSha256.ToLowerInvariant(),
            BaselineEngineVersion = baseline.EngineVersion,
            BaselineCompletedAtUtc = baseline.CompletedAtUtc,
            NewCount = items.Count(static item => item.Change == FindingRegressionChange.New),
            StatusChangedCount = items.Count(
                static item => item.Change == FindingRegressionChange.StatusChanged),
            PersistentCount = items.Count(
                static item => item.Change == FindingRegressionChange.Persistent),
            ResolvedCount = items.Count(static item => item.Change == FindingRegressionChange.Resolved),
            Items = items
        };
    }

    /// <summary>
    /// For example, if the current scan has two entries with status A and one with status B, and
    /// the baseline has one A and two B, then one pair per status gives two Persistent items. That
    /// leaves one current A and one baseline B for the positional step.
    /// </summary>
    private static void PairSameStatuses(
        FindingKey key,
        List<FindingEntry> current,
        List<FindingEntry> baseline,
        List<FindingRegressionItem> result)
    {
        foreach (var status in Enum.GetValues<FindingStatus>())
        {
            // Group lists are ordered by status, then descending severity, then message, so
            // same-status entries pair the most severe with the most severe.
            var currentByStatus = current.Where(entry => entry.Finding.Status == status).ToList();
            var baselineByStatus = baseline.Where(entry => entry.Finding.Status == status).ToList();
            var count = Math.Min(currentByStatus.Count, baselineByStatus.Count);
            for (var index = 0; index < count; index++)
            {
                var currentEntry = currentByStatus[index];
                var baselineEntry = baselineByStatus[index];
                result.Add(CreateItem(FindingRegressionChange.Persistent, key, baselineEntry, currentEntry));
                current.Remove(currentEntry);
                baseline.Remove(baselineEntry);
            }
        }
    }

    /// <summary>
    /// Findings whose status is Pass are dropped here, so they never produce an item.
    /// </summary>
    private static Dictionary<FindingKey, List<FindingEntry>> Group(
        IEnumerable<Finding> findings,
        IReadOnlyDictionary<string, string> assetMap)
        => findings
            .Where(static finding => finding.Status is not FindingStatus.Pass)
            .Select(finding => Entry(finding, assetMap))
            .GroupBy(static entry => entry.Key)
            .ToDictionary(
                static group => group.Key,
                static group => group
                    .OrderBy(static entry => entry.Finding.Status)
                    .ThenByDescending(static entry => entry.Finding.Severity)
                    .ThenBy(static entry => entry.Finding.Message, StringComparer.Ordinal)
                    .ToList());

    private static FindingEntry Entry(Finding finding, IReadOnlyDictionary<string, string> assetMap)
    {
        // Unmapped paths fall back to backslash-normalized text. Duplicates differing only in case
        // are dropped, and the rest are sorted so that the order of paths on a finding does not
        // change its key.
        var assetKeys = finding.AssetPaths
            .Select(path => assetMap.GetValueOrDefault(path, NormalizePath(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new FindingEntry(
            new FindingKey(
                finding.RuleId,
                finding.RuleVersion,
                string.Join('\n', assetKeys).ToUpperInvariant()),
            finding,
            assetKeys);
    }

    private static Dictionary<string, string> CreateAssetMap(IEnumerable<AssetRecord> assets)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            var relativePath = string.IsNullOrWhiteSpace(asset.RelativePath)
                ? Path.GetFileName(asset.FullPath)
                : asset.RelativePath;
            // TryAdd keeps the first asset when full paths collide, ignoring case. A blank
            // relative path falls back to the file name alone.
            result.TryAdd(asset.FullPath, $"{asset.SourceId}/{NormalizePath(relativePath)}");
        }
        return result;
    }

    private static FindingRegressionItem CreateItem(
        FindingRegressionChange change,
        FindingKey key,
        FindingEntry? baseline,
        FindingEntry? current) => new()
    {
        Change = change,
        RuleId = key.RuleId,
        RuleVersion = key.RuleVersion,
        PreviousStatus = baseline?.Finding.Status,
        CurrentStatus = current?.Finding.Status,
        PreviousSeverity = baseline?.Finding.Severity,
        CurrentSeverity = current?.Finding.Severity,
        PreviousMessage = baseline?.Finding.Message,
        CurrentMessage = current?.Finding.Message,
        AssetKeys = current?.AssetKeys ?? baseline?.AssetKeys ?? []
    };

    /// <summary>
    /// Only separators are changed. Case, relative segments and trailing slashes stay as given.
    /// </summary>
    private static string NormalizePath(string value) => value.Replace('\\', '/');

    private sealed record FindingKey(
        string RuleId,
        int RuleVersion,
        string AssetSignature);

    private sealed record FindingEntry(
        FindingKey Key,
        Finding Finding,
        List<string> AssetKeys);
}
