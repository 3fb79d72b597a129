namespace RenditionProof.Core;

public sealed record ScanReportResult(ScanResult Result, ScanSummary Summary);

/// <summary>
/// Runs a scan and publishes its reports. The reports are first written into a staging folder
/// inside the output folder and moved into place only once all of them are complete, so a failed
/// or cancelled run leaves the previous report set as it was and no half-written one.
/// </summary>
public static class ScanReportRunner
{
    public static async Task<ScanReportResult> RunAsync(
        ScanPipeline pipeline,
        IReportWriter reportWriter,
        ProjectSpec project,
        string outputDirectory,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(reportWriter);
        try
        {
            var result = await pipeline.ScanAsync(project, progress, cancellationToken).ConfigureAwait(false);
            progress?.Report(new ScanProgress(0, 0, "Publishing reports.", ScanProgressStage.Publishing));
            await RuntimeLog.ExecuteAsync("reports", "publish", () => PublishAsync(reportWriter, result, outputDirectory, cancellationToken), [outputDirectory]).ConfigureAwait(false);
            progress?.Report(new ScanProgress(0, 0, "Reports published.", ScanProgressStage.Completed));
            return new ScanReportResult(result, result.Summary);
        }
        catch (OperationCanceledException)
        {
            progress?.Report(new ScanProgress(0, 0, "Scan cancelled; no partial report set was published.", ScanProgressStage.Cancelled));
            throw;
        }
        catch (Exception exception)
        {
            progress?.Report(new ScanProgress(0, 0, "Scan failed: " + exception.Message, ScanProgressStage.Failed));
            throw;
        }
    }

    private static async Task PublishAsync(IReportWriter reportWriter, ScanResult result, string outputDirectory, CancellationToken cancellationToken)
    {
        var output = Path.GetFullPath(outputDirectory);
        var staging = Path.Combine(output, ".renditionproof-staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            await reportWriter.WriteAsync(result, staging, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var file in Directory.GetFiles(staging))
            {
                File.Move(file, Path.Combine(output, Path.GetFileName(file)), overwrite: true);
            }
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }
}
