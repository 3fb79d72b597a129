using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenditionProof.Core;

/// <summary>
/// A previous scan report with its full path and the SHA-256 of the file that was read.
/// </summary>
public sealed record ScanBaseline(ScanResult Result, string Path, string Sha256);

/// <summary>
/// Reads and writes project manifests as JSON (.json) or YAML (.yaml, .yml), chosen by the file
/// extension; both formats use the same camelCase names and write enums by name.
/// </summary>
public sealed class ManifestSerializer
{
    private static readonly ISerializer YamlSerializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithQuotingNecessaryStrings()
        .Build();

    private static readonly IDeserializer YamlDeserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .Build();

    /// <summary>
    /// A fresh instance on every call, so callers may change their copy: camelCase names, enums as
    /// strings, indented output, and text such as "&lt;redacted-path&gt;" written as it reads.
    /// </summary>
    public static JsonSerializerOptions CreateJsonOptions() => new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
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
            var fullPath = Path.GetFullPath(path);
            var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<ScanResult>(bytes, CreateJsonOptions());
            return result is null ? null : new ScanBaseline(result, fullPath, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the manifest's shape first (exact property names at every level), then deserializes
    /// it and validates its values. Shape, parse and value errors all surface as
    /// InvalidDataException naming the problem; value warnings alone do not stop the load. An
    /// extension other than .json, .yaml or .yml is an ArgumentException.
    /// </summary>
    public async Task<ProjectSpec> LoadProjectAsync(string path, CancellationToken cancellationToken)
    {
        var yaml = IsYaml(path);
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        ProjectSpec? project;
        try
        {
            if (yaml)
            {
                ProjectManifestStructureValidator.ValidateYaml(text);
                project = YamlDeserializer.Deserialize<ProjectSpec>(text);
            }
            else
            {
                ProjectManifestStructureValidator.ValidateJson(text);
                project = JsonSerializer.Deserialize<ProjectSpec>(text, CreateJsonOptions());
            }
        }
        catch (Exception exception) when (exception is JsonException or YamlException)
        {
            throw new InvalidDataException($"Project manifest is malformed: {path}: {exception.Message}", exception);
        }

        // The shape check requires a root object, so a null result cannot occur; the check keeps
        // the compiler's null analysis honest.
        if (project is null)
        {
            throw new InvalidDataException($"Project manifest is empty: {path}");
        }

        var validation = ProjectManifestValidator.Validate(project);
        if (!validation.IsValid)
        {
            // One "property: message" entry per error, for example
            // "renditions[1].id: Rendition id 'fr' is used more than once.".
            throw new InvalidDataException(
                $"Project manifest is invalid: {path}: " +
                string.Join("; ", validation.Issues
                    .Where(issue => issue.Severity == ProjectValidationSeverity.Error)
                    .Select(issue => issue.Property + ": " + issue.Message)));
        }

        return project;
    }

    /// <summary>
    /// Writes every manifest property, nulls included (for example previousScanPath: null), so the
    /// saved file passes the strict shape check and loads back equal. The project's values are
    /// not validated here. The file is replaced atomically.
    /// </summary>
    public async Task SaveProjectAsync(ProjectSpec project, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (IsYaml(path))
        {
            await AtomicFileWriter.WriteTextAsync(path, YamlSerializer.Serialize(project), cancellationToken).ConfigureAwait(false);
            return;
        }

        await AtomicFileWriter.WriteAsync(
            path,
            (stream, token) => JsonSerializer.SerializeAsync(stream, project, CreateJsonOptions(), token),
            cancellationToken).ConfigureAwait(false);
    }

    private static bool IsYaml(string path)
    {
        // Extensions compare case-insensitively, so "PROJECT.JSON" is JSON.
        var extension = Path.GetExtension(path);
        if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase)) return false;
        if (extension.Equals(".yaml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".yml", StringComparison.OrdinalIgnoreCase)) return true;
        throw new ArgumentException($"Project manifest must be a .json, .yaml or .yml file: {path}", nameof(path));
    }
}
