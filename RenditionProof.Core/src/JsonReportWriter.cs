using System.Text.Json;

namespace RenditionProof.Core;

/// <summary>
/// Writes the whole ScanResult as renditionproof-report.json, the file a later scan loads as its
/// baseline and watch retention looks for.
/// </summary>
public sealed class JsonReportWriter : IReportWriter
{
    public const string FileName = "renditionproof-report.json";

    public Task WriteAsync(ScanResult result, string outputDirectory, CancellationToken cancellationToken) =>
        AtomicFileWriter.WriteAsync(
            Path.Combine(outputDirectory, FileName),
            (stream, token) => JsonSerializer.SerializeAsync(stream, result, ManifestSerializer.CreateJsonOptions(), token),
            cancellationToken);
}
