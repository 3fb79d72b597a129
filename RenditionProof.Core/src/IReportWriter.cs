/*
 * Contract that writes a scan result into an output directory asynchronously.
 */
namespace RenditionProof.Core;

public interface IReportWriter
{
    Task WriteAsync(ScanResult result, string outputDirectory, CancellationToken cancellationToken);
}
