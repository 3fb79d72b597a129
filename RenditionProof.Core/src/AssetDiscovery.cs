namespace RenditionProof.Core;

/// <summary>
/// Lists the files of one input: a file input gives one asset, a folder input every file beneath it.
/// The kind comes from the extension; other files are kept as Unknown so the presence rule can tell
/// an input with no supported media apart from a missing one.
/// </summary>
public sealed class AssetDiscovery : IAssetDiscovery
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mxf", ".mkv", ".avi", ".webm", ".mpg", ".mpeg", ".ts", ".wmv"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".bwf", ".w64", ".aif", ".aiff", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma"
    };

    private static readonly HashSet<string> SubtitleExtensions = new(StringComparer.OrdinalIgnoreCase) { ".srt", ".vtt" };

    public Task<IReadOnlyList<AssetRecord>> DiscoverAsync(
        string sourceId,
        string? locale,
        bool isMaster,
        string path,
        InputKind inputKind,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(path);
        AssetRecord Create(FileInfo file, string relativePath) => new()
        {
            SourceId = sourceId,
            Locale = locale,
            IsMaster = isMaster,
            FullPath = file.FullName,
            RelativePath = relativePath,
            Kind = KindOf(file.Extension),
            SizeBytes = file.Length
        };

        if (File.Exists(fullPath))
        {
            return Task.FromResult<IReadOnlyList<AssetRecord>>([Create(new FileInfo(fullPath), Path.GetFileName(fullPath))]);
        }
        if (!Directory.Exists(fullPath))
        {
            throw new FileNotFoundException("Input path does not exist: " + fullPath, fullPath);
        }

        // Inaccessible folders are not skipped, so an unreadable part of a delivery surfaces as an
        // UnauthorizedAccessException instead of a silently smaller inventory.
        var assets = new DirectoryInfo(fullPath)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None })
            .Select(file => Create(file, Path.GetRelativePath(fullPath, file.FullName)))
            .OrderBy(asset => asset.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult<IReadOnlyList<AssetRecord>>(assets);
    }

    private static AssetKind KindOf(string extension) =>
        VideoExtensions.Contains(extension) ? AssetKind.Video
        : AudioExtensions.Contains(extension) ? AssetKind.Audio
        : SubtitleExtensions.Contains(extension) ? AssetKind.Subtitle
        : AssetKind.Unknown;
}
