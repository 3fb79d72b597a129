using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenditionProof.Core;

/// <summary>
/// SHA-256 of each asset, cached in a JSON file by full path, size and last write time so an
/// unchanged file is not read again. A file whose size or write time moved after it was hashed is
/// reported as changed, so results are never attached to different bytes.
/// </summary>
public sealed class FileHashCache(string cachePath) : IHashProvider
{
    private readonly SemaphoreSlim loadLock = new(1, 1);
    private readonly ConcurrentDictionary<string, FileHashEntry> hashed = new(StringComparer.OrdinalIgnoreCase);
    private ConcurrentDictionary<string, FileHashEntry>? cache;
    private bool changed;

    public async Task<string> GetSha256Async(AssetRecord asset, CancellationToken cancellationToken)
    {
        var entries = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var before = Snapshot(asset.FullPath);
        if (!entries.TryGetValue(asset.FullPath, out var entry) || entry.SizeBytes != before.SizeBytes || entry.LastWriteTimeUtc != before.LastWriteTimeUtc)
        {
            await using var stream = new FileStream(asset.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            entry = before with { Sha256 = Convert.ToHexString(hash).ToLowerInvariant() };
            if (Snapshot(asset.FullPath) != before)
            {
                throw new InvalidDataException("Source changed while it was hashed: " + asset.FullPath);
            }
            entries[asset.FullPath] = entry;
            changed = true;
        }
        hashed[asset.FullPath] = entry;
        return entry.Sha256;
    }

    public Task EnsureSourceUnchangedAsync(AssetRecord asset, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!hashed.TryGetValue(asset.FullPath, out var entry) || !File.Exists(asset.FullPath)
            || Snapshot(asset.FullPath) != entry with { Sha256 = string.Empty })
        {
            throw new InvalidDataException("Source changed after it was hashed: " + asset.FullPath);
        }
        return Task.CompletedTask;
    }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        if (cache is null || !changed) return;
        var ordered = new SortedDictionary<string, FileHashEntry>(cache, StringComparer.OrdinalIgnoreCase);
        await AtomicFileWriter.WriteAsync(cachePath, (stream, token) => JsonSerializer.SerializeAsync(stream, ordered, ManifestSerializer.CreateJsonOptions(), token), cancellationToken).ConfigureAwait(false);
        changed = false;
    }

    /// <summary>
    /// A missing or unreadable cache file starts an empty cache; it only costs hashing again.
    /// </summary>
    private async Task<ConcurrentDictionary<string, FileHashEntry>> LoadAsync(CancellationToken cancellationToken)
    {
        if (cache is not null) return cache;
        await loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (cache is not null) return cache;
            Dictionary<string, FileHashEntry>? stored = null;
            try
            {
                await using var stream = File.OpenRead(cachePath);
                stored = await JsonSerializer.DeserializeAsync<Dictionary<string, FileHashEntry>>(stream, ManifestSerializer.CreateJsonOptions(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
            }
            return cache = new ConcurrentDictionary<string, FileHashEntry>(stored ?? [], StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            loadLock.Release();
        }
    }

    private static FileHashEntry Snapshot(string path)
    {
        var info = new FileInfo(path);
        return new FileHashEntry(info.Length, info.LastWriteTimeUtc, string.Empty);
    }

    private sealed record FileHashEntry(long SizeBytes, DateTime LastWriteTimeUtc, string Sha256);
}
