using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenditionProof.Core;

/// <summary>
/// A previous scan report with its full path and the SHA-256 of the file that was read.
/// </summary>
public sealed record ScanBaseline(ScanResult Result, string Path, string Sha256);

public sealed class ManifestSerializer
{
    /// <summary>
    /// A fresh instance on every call, so callers may change their copy: camelCase names, enums as
    /// strings, indented output.
    /// </summary>
    public static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Returns null for a blank path and for a report that cannot be read, so the previous-scan rule
    /// reports the baseline as unavailable instead of stopping the scan.
    /// </summary>
    public static async Task<ScanBaseline?> LoadScanBaselineAsync(string? path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var fullPath = System.IO.Path.GetFullPath(path);
            var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<ScanResult>(bytes, CreateJsonOptions());
            return result is null ? null : new ScanBaseline(result, fullPath, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
