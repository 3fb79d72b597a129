/*
 * Turns a finding into text for the reviewer and lets the user reveal one of the finding's files
 * in Windows Explorer. RelatedAssetPaths narrows the asset list to the finding's own paths.
 * CreateLocateStartInfo accepts only a path taken from that list.
 */
using System.Diagnostics;
using System.IO;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public sealed record FindingReview(
    string Title,
    string Explanation,
    string NextStep,
    string Limitations)
{
    public static FindingReview For(Finding finding)
    {
        var advice = FindingHandlingAdvice.For(finding);
        return new FindingReview(advice.Title, advice.Explanation, advice.NextStep, advice.Limitations);
    }

    public static IReadOnlyList<string> RelatedAssetPaths(
        Finding finding,
        IReadOnlyList<AssetRecord> assets)
    {
        ArgumentNullException.ThrowIfNull(finding);
        ArgumentNullException.ThrowIfNull(assets);

        // Matching ignores case. Sorting on a bool puts non-master assets before masters, and a
        // stable sort keeps input order among ties.
        return assets
            .Where(asset => finding.AssetPaths.Contains(asset.FullPath, StringComparer.OrdinalIgnoreCase))
            .OrderBy(asset => asset.IsMaster)
            .Select(asset => asset.FullPath)
            .Where(IsLocalAbsolutePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static ProcessStartInfo? CreateLocateStartInfo(
        string? selectedPath,
        IReadOnlyList<string> relatedPaths)
    {
        // Null, rather than an exception, means nothing can be located.
        if (selectedPath is null || !relatedPaths.Contains(selectedPath, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!IsLocalAbsolutePath(selectedPath))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(selectedPath);
            var root = Path.GetPathRoot(fullPath);
            // Network drives are refused.
            if (root is null || new DriveInfo(root).DriveType == DriveType.Network)
            {
                return null;
            }

            if (!File.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.Directory) != 0)
            {
                return null;
            }

            // Walks from the file up to the root, e.g. C:\a\b.txt checks b.txt, C:\a, then C:\.
            // GetDirectoryName of the root returns null, which ends the loop. Any reparse point
            // along the way cancels.
            for (var directoryPath = fullPath; directoryPath is not null; directoryPath = Path.GetDirectoryName(directoryPath))
            {
                if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                {
                    return null;
                }
            }

            return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                // The path can safely sit inside quotes because IsLocalAbsolutePath already
                // rejected paths containing quote characters.
                UseShellExecute = false,
                Arguments = $"/select,\"{fullPath}\""
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a drive-letter form such as C:\x. A second colon, as in C:\a.txt:s, is rejected.
    /// </summary>
    private static bool IsLocalAbsolutePath(string path) =>
        path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\' &&
        path.IndexOfAny(['"', '<', '>', '|', '*', '?']) < 0 &&
        !path.Any(char.IsControl) &&
        path.IndexOf(':', 2) < 0;
}
