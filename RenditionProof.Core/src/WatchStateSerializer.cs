/*
 * Loads, validates and saves the JSON watch-state document, and hashes a manifest file once it
 * appears settled. LoadAsync returns a new document when no file exists; otherwise it checks exact
 * property names on a parsed JSON tree, rewinds, deserializes, then applies EnsureValid, and JSON
 * errors become InvalidDataException. SaveAsync validates, stamps the engine version and sorts
 * entries before an atomic write. TryCaptureStableManifestAsync returns null instead of throwing
 * whenever a stable snapshot cannot be taken. EnsureValid is also the gate WatchStateHtmlWriter
 * uses before rendering.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenditionProof.Core;

public static class WatchStateSerializer
{
    public const string FileName = "renditionproof-watch-state.json";

    public static async Task<WatchStateDocument> LoadAsync(string outputDirectory, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Path.GetFullPath(outputDirectory), FileName);
        // A missing file yields a freshly constructed document, which skips the shape and
        // EnsureValid checks below.
        if (!File.Exists(path)) return new();
        try
        {
            await using var stream = File.OpenRead(path);
            // The tree pass lets EnsureJsonShape reject missing or extra property names before
            // typed binding.
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            EnsureJsonShape(json.RootElement);
            // ParseAsync consumed the stream, so it must be rewound; without this DeserializeAsync
            // would see no data and throw.
            stream.Position = 0;
            var document = await JsonSerializer
                .DeserializeAsync<WatchStateDocument>(stream, ManifestSerializer.CreateJsonOptions(), cancellationToken)
                .ConfigureAwait(false);
            EnsureValid(document);
            // The null-forgiving operator holds because EnsureValid throws for a null document.
            return document!;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"Watch state is malformed: {error.Message}", error);
        }
    }

    public static async Task SaveAsync(
        WatchStateDocument document,
        string outputDirectory,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any mutation, so an invalid document is neither stamped nor
        // written.
        EnsureValid(document);
        // Overwrites the caller's document in place with the running engine version.
        document.EngineVersion = RenditionProofVersion.Current;
        // Sorts with the same OrdinalIgnoreCase comparer used for duplicate detection, giving
        // deterministic file order; the caller's Entries list is replaced.
        document.Entries = [.. document.Entries.OrderBy(entry => entry.ManifestPath, StringComparer.OrdinalIgnoreCase)];
        await AtomicFileWriter.WriteAsync(
            Path.Combine(Path.GetFullPath(outputDirectory), FileName),
            (stream, token) => JsonSerializer.SerializeAsync(
                stream,
                document,
                ManifestSerializer.CreateJsonOptions(),
                token),
            cancellationToken).ConfigureAwait(false);
    }

    public static async Task<WatchManifestSnapshot?> TryCaptureStableManifestAsync(
        string path,
        TimeSpan minimumAge,
        CancellationToken cancellationToken = default)
    {
        // Negative ages are rejected; zero accepts any existing file regardless of how recently it
        // was written.
        ArgumentOutOfRangeException.ThrowIfLessThan(minimumAge, TimeSpan.Zero);
        var fullPath = Path.GetFullPath(path);
        var before = new FileInfo(fullPath);
        before.Refresh();
        // Too young means still possibly being written: with minimumAge 5 s and a last write 3 s
        // ago, the result is null.
        if (!before.Exists || DateTimeOffset.UtcNow - before.LastWriteTimeUtc < minimumAge) return null;
        byte[] hash;
        try
        {
            // FileShare.Read makes the open fail if another process holds the file for writing;
            // that IOException lands in the catch and returns null.
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // A second metadata snapshot detects writes during hashing; any change in existence,
        // length or write time discards the hash as null.
        var after = new FileInfo(fullPath);
        after.Refresh();
        return !after.Exists || after.Length != before.Length || after.LastWriteTimeUtc != before.LastWriteTimeUtc
            ? null
            : new(fullPath, Convert.ToHexString(hash).ToLowerInvariant(), after.Length, after.LastWriteTimeUtc);
    }

    /// <summary>
    /// Throws InvalidDataException unless the document and every entry meet the schema rules;
    /// returns normally otherwise.
    /// </summary>
    internal static void EnsureValid(WatchStateDocument? document)
    {
        // Only schema version 1 is accepted, and the engine version must be a three-part numeric
        // version.
        if (document is null
            || document.SchemaVersion != 1
            || string.IsNullOrWhiteSpace(document.EngineVersion)
            || !IsThreePartVersion(document.EngineVersion)
            || document.Entries is null)
        {
            throw new InvalidDataException("Watch state must use schema version 1.");
        }

        // Duplicates are compared case-insensitively, so "C:\A\m.json" and "c:\a\M.json" count as
        // the same manifest.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.Entries)
        {
            // Both paths must be fully qualified, size non-negative, both timestamps set, the hash
            // exactly 64 hex digits of either case, and the outcome a defined member, so a numeric
            // outcome of 7 is rejected.
            if (string.IsNullOrWhiteSpace(entry.ManifestPath)
                || string.IsNullOrWhiteSpace(entry.OutputPath)
                || !Path.IsPathFullyQualified(entry.ManifestPath)
                || !Path.IsPathFullyQualified(entry.OutputPath)
                || entry.ManifestSizeBytes < 0
                || entry.ManifestLastWriteTimeUtc == default
                || entry.ProcessedAtUtc == default
                || entry.ManifestSha256.Length != 64
                || entry.ManifestSha256.Any(character => !Uri.IsHexDigit(character))
                || !Enum.IsDefined(entry.Outcome)
                || !paths.Add(entry.ManifestPath))
            {
                throw new InvalidDataException("Watch state contains an invalid or duplicate manifest entry.");
            }
            // InputError needs a non-blank message, while any other outcome needs Error to be
            // exactly null, so Completed with Error "" also throws.
            if (entry.Outcome == WatchIntakeOutcome.InputError && string.IsNullOrWhiteSpace(entry.Error))
                throw new InvalidDataException("An input-error watch entry must include an error message.");
            if (entry.Outcome != WatchIntakeOutcome.InputError && entry.Error is not null)
                throw new InvalidDataException("A completed watch entry cannot include an error message.");
        }
    }

    /// <summary>
    /// NumberStyles.None permits digits only, so "1.2.3" passes while "1.2", "1.-2.3", " 1.2.3" and
    /// parts too large for int fail.
    /// </summary>
    private static bool IsThreePartVersion(string value)
    {
        var parts = value.Split('.');
        return parts.Length is 3 && parts.All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    private static void EnsureJsonShape(JsonElement root)
    {
        // The root must hold exactly these three properties, and each entry exactly eight,
        // including "error" even when its value is null.
        EnsureProperties(root, ["schemaVersion", "engineVersion", "entries"]);
        var entries = root.GetProperty("entries");
        if (entries.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Watch state entries must be an array.");
        foreach (var entry in entries.EnumerateArray())
        {
            EnsureProperties(entry,
            [
                "manifestPath", "manifestSha256", "manifestSizeBytes", "manifestLastWriteTimeUtc",
                "processedAtUtc", "outputPath", "outcome", "error"
            ]);
        }
    }

    /// <summary>
    /// Names are compared ordinally, so casing must match exactly; the count check catches extra
    /// names and the Contains check catches missing ones.
    /// </summary>
    private static void EnsureProperties(JsonElement element, IReadOnlyList<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Watch state contains a value with an invalid shape.");
        var actual = element.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (actual.Count != expected.Count || expected.Any(property => !actual.Contains(property)))
            throw new InvalidDataException("Watch state contains missing or unknown properties.");
    }
}
