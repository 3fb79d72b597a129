/*
 * Defines the JSON shape of a multi-project batch scan summary and loads and saves it under strict
 * rules. LoadAsync first checks the raw structure with JsonDocument, requiring every object to
 * hold exactly its expected property names. It then deserializes with unmapped members disallowed
 * and finally runs EnsureValid for semantic consistency. SaveAsync runs the same EnsureValid
 * before serializing, and the HTML writer calls it too, so one set of rules governs what is
 * loaded, saved and rendered. The totals in Summary repeat information from the project rows and
 * must equal values recomputed from them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenditionProof.Core;

/// <summary>Metadata-only summary of a completed multi-project scan batch.</summary>
public sealed class BatchScanSummaryDocument
{
    /// <summary>
    /// SchemaVersion and Command default to the only values EnsureValid accepts, so a new document
    /// still needs timestamps, output root, concurrency, projects and matching totals.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string EngineVersion { get; set; } = RenditionProofVersion.Current;
    public string Command { get; set; } = "scan-batch";
    /// <summary>
    /// Must be set, since the default value fails validation; CompletedAtUtc may equal it but not
    /// be earlier.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset CompletedAtUtc { get; set; }
    public string OutputRoot { get; set; } = string.Empty;
    /// <summary>
    /// Must lie between 1 and 4; AssetJobsPerProject only needs to be at least 1.
    /// </summary>
    public int ProjectJobs { get; set; }
    public int AssetJobsPerProject { get; set; }
    public BatchScanTotals Summary { get; set; } = new();
    public List<BatchScanProjectResult> Projects { get; set; } = [];
}

/// <summary>
/// Aggregate counts over all project results. The finding counts sum only projects that have a scan
/// summary, so input-error projects add zero to them.
/// </summary>
public sealed class BatchScanTotals
{
    public int ProjectCount { get; set; }
    public int CompletedCount { get; set; }
    public int FindingsFailedCount { get; set; }
    public int InputErrorCount { get; set; }
    public int AssetCount { get; set; }
    public int FailCount { get; set; }
    public int WarningCount { get; set; }
    public int UnknownCount { get; set; }
}

/// <summary>
/// An InputError result carries a non-blank Error and no Summary. Any other status carries a
/// Summary and a null Error, and is FindingsFailed exactly when that summary has failures.
/// </summary>
public sealed class BatchScanProjectResult
{
    public string ProjectPath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public BatchScanProjectStatus Status { get; set; }
    public ScanSummary? Summary { get; set; }
    public string? Error { get; set; }
}

public static class BatchScanSummarySerializer
{
    public const string FileName = "renditionproof-batch-summary.json";

    /// <summary>
    /// Built once and used by both LoadAsync and SaveAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateOptions();

    /// <summary>
    /// Malformed JSON raises JsonException, which is wrapped in InvalidDataException naming the
    /// full path. InvalidDataExceptions from the structure and semantic checks pass through
    /// unwrapped, and file-read errors propagate as they are.
    /// </summary>
    public static async Task<BatchScanSummaryDocument> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var json = await File.ReadAllTextAsync(fullPath, cancellationToken).ConfigureAwait(false);
        try
        {
            // The shape is checked by hand because JsonDocument accepts duplicate and unknown
            // property names without complaint.
            using var document = JsonDocument.Parse(json);
            EnsureProperties(
                document.RootElement,
                "batch summary",
                "schemaVersion",
                "engineVersion",
                "command",
                "startedAtUtc",
                "completedAtUtc",
                "outputRoot",
                "projectJobs",
                "assetJobsPerProject",
                "summary",
                "projects");
            // GetProperty cannot miss here, because the root check has already required summary
            // and projects.
            EnsureProperties(document.RootElement.GetProperty("summary"), "batch summary totals",
                "projectCount", "completedCount", "findingsFailedCount", "inputErrorCount", "assetCount", "failCount", "warningCount", "unknownCount");
            var projects = document.RootElement.GetProperty("projects");
            if (projects.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("batch summary projects must be an array.");
            }
            foreach (var project in projects.EnumerateArray())
            {
                EnsureProperties(project, "batch summary project", "projectPath", "outputPath", "status", "summary", "error");
                // A project's summary may be JSON null, as for input-error projects. Only an
                // object summary has its property set checked here; any other kind is left to the
                // deserializer.
                var summary = project.GetProperty("summary");
                if (summary.ValueKind == JsonValueKind.Object)
                {
                    EnsureProperties(summary, "batch summary project result", "status", "assetCount", "failCount", "warningCount", "unknownCount");
                }
            }

            // JsonOptions disallows unmapped members, so deserialization also fails on names the
            // target types do not map.
            var batch = JsonSerializer.Deserialize<BatchScanSummaryDocument>(json, JsonOptions);
            if (batch is null)
            {
                throw new InvalidDataException("Batch summary document is empty.");
            }
            EnsureValid(batch);
            return batch;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Batch scan summary is invalid: " + fullPath, ex);
        }
    }

    /// <summary>
    /// Validation comes first, so a document that fails EnsureValid is rejected before the file is
    /// opened.
    /// </summary>
    public static async Task SaveAsync(BatchScanSummaryDocument document, string outputDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        EnsureValid(document);
        var path = Path.Combine(Path.GetFullPath(outputDirectory), FileName);
        // Serializes straight into the stream the writer supplies, using the same options
        // LoadAsync reads with.
        await AtomicFileWriter.WriteAsync(path, (stream, token) => JsonSerializer.SerializeAsync(stream, document, JsonOptions, token), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule. It is internal so the HTML writer can
    /// apply the same rules before rendering.
    /// </summary>
    internal static void EnsureValid(BatchScanSummaryDocument document)
    {
        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported batch scan summary schema version: {document.SchemaVersion}.");
        }
        // Requires at least three numeric parts: 1.4.2 passes, while 1.4 parses with Build -1 and
        // is rejected.
        if (!Version.TryParse(document.EngineVersion, out var engine) || engine.Build < 0)
        {
            throw new InvalidDataException("Batch scan summary engineVersion is invalid.");
        }
        if (!string.Equals(document.Command, "scan-batch", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Batch scan summary command must be 'scan-batch'.");
        }
        if (document.StartedAtUtc == default || document.CompletedAtUtc < document.StartedAtUtc)
        {
            throw new InvalidDataException("Batch scan summary timestamps are invalid.");
        }
        if (string.IsNullOrWhiteSpace(document.OutputRoot))
        {
            throw new InvalidDataException("Batch scan summary outputRoot is required.");
        }
        // For example, ProjectJobs of 0 or 5 fails, while 4 with AssetJobsPerProject 1 passes.
        if (document.ProjectJobs is <= 0 or > 4 || document.AssetJobsPerProject <= 0)
        {
            throw new InvalidDataException("Batch scan summary concurrency values are invalid.");
        }
        // An empty Projects list is rejected, so a valid document has ProjectCount of at least 1.
        if (document.Summary is null || document.Projects is null || document.Projects.Count == 0)
        {
            throw new InvalidDataException("Batch scan summary must contain project results and totals.");
        }

        foreach (var project in document.Projects)
        {
            // Enum.IsDefined rejects a status value that names no member of the enum.
            if (project is null || string.IsNullOrWhiteSpace(project.ProjectPath) || string.IsNullOrWhiteSpace(project.OutputPath) || !Enum.IsDefined(project.Status))
            {
                throw new InvalidDataException("Batch scan summary contains an invalid project result.");
            }
            if (project.Status == BatchScanProjectStatus.InputError)
            {
                // An empty or whitespace Error counts as missing here.
                if (project.Summary is not null || string.IsNullOrWhiteSpace(project.Error))
                {
                    throw new InvalidDataException("An input-error project must contain an error and no scan summary.");
                }
                continue;
            }
            // Error must be exactly null here; even an empty string is rejected.
            if (project.Summary is null || project.Error is not null)
            {
                throw new InvalidDataException("A scanned project must contain a scan summary and no input error.");
            }
            if (project.Summary.AssetCount < 0 || project.Summary.FailCount < 0 || project.Summary.WarningCount < 0 || project.Summary.UnknownCount < 0)
            {
                throw new InvalidDataException("A project scan summary contains a negative count.");
            }
            // The worst finding wins: Fail, then Warning, then Unknown, then Pass. For example,
            // fail 0, warning 2, unknown 5 gives Warning, and all zeros give Pass.
            var expectedStatus = project.Summary.FailCount > 0
                ? FindingStatus.Fail
                : project.Summary.WarningCount > 0
                    ? FindingStatus.Warning
                    : project.Summary.UnknownCount > 0
                        ? FindingStatus.Unknown
                        : FindingStatus.Pass;
            if (project.Summary.Status != expectedStatus)
            {
                throw new InvalidDataException("A project scan summary status does not match its finding counts.");
            }
            // Status must be FindingsFailed exactly when the expected status is Fail; warnings or
            // unknowns alone do not make a project blocking.
            if ((expectedStatus == FindingStatus.Fail) != (project.Status == BatchScanProjectStatus.FindingsFailed))
            {
                throw new InvalidDataException("A project status does not match its scan summary status.");
            }
        }

        // Recomputes all eight totals from the rows. For example, a completed project with 3
        // assets, a failed one with 2 assets and 1 fail, and one input error give 3, 1, 1, 1, 5,
        // 1, 0, 0.
        var expected = new BatchScanTotals
        {
            ProjectCount = document.Projects.Count,
            CompletedCount = document.Projects.Count(project => project.Status == BatchScanProjectStatus.Completed),
            FindingsFailedCount = document.Projects.Count(project => project.Status == BatchScanProjectStatus.FindingsFailed),
            InputErrorCount = document.Projects.Count(project => project.Status == BatchScanProjectStatus.InputError),
            AssetCount = document.Projects.Sum(project => project.Summary?.AssetCount ?? 0),
            FailCount = document.Projects.Sum(project => project.Summary?.FailCount ?? 0),
            WarningCount = document.Projects.Sum(project => project.Summary?.WarningCount ?? 0),
            UnknownCount = document.Projects.Sum(project => project.Summary?.UnknownCount ?? 0)
        };
        if (document.Summary.ProjectCount != expected.ProjectCount || document.Summary.CompletedCount != expected.CompletedCount
            || document.Summary.FindingsFailedCount != expected.FindingsFailedCount || document.Summary.InputErrorCount != expected.InputErrorCount
            || document.Summary.AssetCount != expected.AssetCount || document.Summary.FailCount != expected.FailCount
            || document.Summary.WarningCount != expected.WarningCount || document.Summary.UnknownCount != expected.UnknownCount)
        {
            throw new InvalidDataException("Batch scan summary totals do not match its project results.");
        }
    }

    /// <summary>
    /// The element must be an object whose names are exactly the required set, compared ordinally,
    /// so a differently cased name counts as unknown. Unknown or repeated names throw when met.
    /// Missing names are reported together in ordinal order, for example "Missing batch summary
    /// properties: command, summary."
    /// </summary>
    private static void EnsureProperties(JsonElement element, string context, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(context + " must be an object.");
        }
        var allowed = new HashSet<string>(required, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                throw new InvalidDataException($"Unknown {context} property: {property.Name}.");
            }
            if (!seen.Add(property.Name))
            {
                throw new InvalidDataException($"Duplicate {context} property: {property.Name}.");
            }
        }
        var missing = required.Except(seen, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException($"Missing {context} properties: {string.Join(", ", missing)}.");
        }
    }

    /// <summary>
    /// Adds Disallow to the options from ManifestSerializer, so a property the target type does not
    /// map raises JsonException, which LoadAsync wraps.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        var options = ManifestSerializer.CreateJsonOptions();
        options.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        return options;
    }
}
