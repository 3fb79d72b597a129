namespace RenditionProof.Core;

/// <summary>
/// Runs its writers in turn into the same output folder.
/// </summary>
public sealed class CompositeReportWriter(IReadOnlyList<IReportWriter> writers) : IReportWriter
{
    /// <summary>
    /// The JSON, HTML and CSV reports; the branding applies to the HTML report.
    /// </summary>
    public static CompositeReportWriter CreateDefault(ReportBranding? branding = null) =>
        new([new JsonReportWriter(), new HtmlReportWriter(branding), new CsvReportWriter()]);

    public async Task WriteAsync(ScanResult result, string outputDirectory, CancellationToken cancellationToken)
    {
        foreach (var writer in writers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteAsync(result, outputDirectory, cancellationToken).ConfigureAwait(false);
        }
    }
}
