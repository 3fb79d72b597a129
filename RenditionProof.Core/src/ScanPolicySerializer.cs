using System.Text.Json;

namespace RenditionProof.Core;

/// <summary>
/// A team's scan expectations exported on their own, to be imported into other projects.
/// </summary>
public sealed class ScanPolicyDocument
{
    public int SchemaVersion { get; set; } = 1;

    public ProjectExpectations Expectations { get; set; } = new();
}

/// <summary>
/// Reads and writes scan policies as JSON, { "schemaVersion": 1, "expectations": {...} }, with the
/// same strict shape and value rules as a manifest's expectations. Every failure is an
/// InvalidDataException.
/// </summary>
public static class ScanPolicySerializer
{
    public static async Task<ScanPolicyDocument> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        ScanPolicyDocument? document;
        try
        {
            ProjectManifestStructureValidator.ValidatePolicyJson(text);
            document = JsonSerializer.Deserialize<ScanPolicyDocument>(text, ManifestSerializer.CreateJsonOptions());
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"Scan policy is malformed: {path}: {exception.Message}", exception);
        }

        // The shape check requires a root object, so the document is never null here.
        EnsureValid(document!);
        return document!;
    }

    /// <summary>
    /// Validates before writing, so an invalid policy never reaches the file; the file is
    /// replaced atomically.
    /// </summary>
    public static async Task SaveAsync(ScanPolicyDocument document, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        EnsureValid(document);
        await AtomicFileWriter.WriteAsync(
            path,
            (stream, token) => JsonSerializer.SerializeAsync(stream, document, ManifestSerializer.CreateJsonOptions(), token),
            cancellationToken).ConfigureAwait(false);
    }

    private static void EnsureValid(ScanPolicyDocument document)
    {
        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported scan policy schema version: {document.SchemaVersion}.");
        }

        var issues = new List<ProjectValidationIssue>();
        ProjectManifestValidator.ValidateExpectations(document.Expectations, issues);
        if (issues.Count > 0)
        {
            // Properties read as in a manifest, for example
            // "expectations.voiceActivity.minimumConfidence: Must be between 0 and 1.".
            throw new InvalidDataException(
                "Scan policy is invalid: " + string.Join("; ", issues.Select(issue => issue.Property + ": " + issue.Message)));
        }
    }
}
