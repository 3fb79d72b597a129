/*
 * Writes a scan result as four CSV files in the output directory: findings, per-asset audio
 * analysis, voice activity segments and regression changes. Each file is built fully in memory as
 * a header row plus CRLF-terminated rows, then passed to AtomicFileWriter. The four writes are
 * awaited one after another, so a failure or cancellation partway leaves the earlier files written
 * and the later ones not. Text fields go through Csv, numbers use invariant culture, and fields
 * with several values are joined with " | ".
 */
using System.Globalization;
using System.Text;

namespace RenditionProof.Core;

public sealed class CsvReportWriter : IReportWriter
{
    public async Task WriteAsync(ScanResult result, string outputDirectory, CancellationToken cancellationToken)
    {
        // CreateDirectory does nothing when the directory already exists, so repeated runs into
        // the same folder work.
        Directory.CreateDirectory(outputDirectory);
        // The header's column order must match the Append chain below. rule_version is the only
        // column written without quotes.
        var csv = new StringBuilder("status,severity,rule_id,rule_version,message,expected,actual,assets,evidence\r\n");
        foreach (var finding in result.Findings)
        {
            csv.Append(Csv(finding.Status.ToString())).Append(',')
                .Append(Csv(finding.Severity.ToString())).Append(',')
                .Append(Csv(finding.RuleId)).Append(',')
                .Append(finding.RuleVersion.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(Csv(finding.Message)).Append(',')
                .Append(Csv(finding.Expected)).Append(',')
                .Append(Csv(finding.Actual)).Append(',')
                .Append(Csv(string.Join(" | ", finding.AssetPaths))).Append(',')
                .Append(Csv(FormatEvidence(finding.Evidence))).Append("\r\n");
        }
        // This file is written even when there are no findings; it then holds only the header.
        await AtomicFileWriter.WriteTextAsync(Path.Combine(outputDirectory, "renditionproof-findings.csv"), csv.ToString(), cancellationToken).ConfigureAwait(false);

        var audioCsv = new StringBuilder("source_id,locale,asset,duration_seconds,peak_dbfs,clipped_sample_percent,max_silence_seconds,head_silence_seconds,tail_silence_seconds,channel_rms_dbfs,channel_balance_db,proxy_cache_hit,error\r\n");
        // Only assets that have an analysis or a non-blank error get a row. An error-only asset
        // gets empty quoted numeric columns followed by its error text.
        foreach (var asset in result.Assets.Where(static asset => asset.AudioAnalysis is not null || !string.IsNullOrWhiteSpace(asset.AudioAnalysisError)))
        {
            var analysis = asset.AudioAnalysis;
            // channel_rms_dbfs lists one value per channel, such as "-12.5 | -13". proxy_cache_hit
            // is written as "True" or "False".
            audioCsv.Append(Csv(asset.SourceId)).Append(',')
                .Append(Csv(asset.Locale)).Append(',')
                .Append(Csv(asset.FullPath)).Append(',')
                .Append(Csv(Number(analysis?.DurationSeconds))).Append(',')
                .Append(Csv(Number(analysis?.PeakDbFs))).Append(',')
                .Append(Csv(Number(analysis?.ClippedSamplePercent))).Append(',')
                .Append(Csv(Number(analysis?.MaxSilenceSeconds))).Append(',')
                .Append(Csv(Number(analysis?.HeadSilenceSeconds))).Append(',')
                .Append(Csv(Number(analysis?.TailSilenceSeconds))).Append(',')
                .Append(Csv(analysis is null ? null : string.Join(" | ", analysis.ChannelRmsDbFs.Select(Number))))
                .Append(',')
                .Append(Csv(Number(analysis?.ChannelBalanceDb))).Append(',')
                .Append(Csv(analysis?.ProxyCacheHit.ToString(CultureInfo.InvariantCulture))).Append(',')
                .Append(Csv(asset.AudioAnalysisError)).Append("\r\n");
        }
        await AtomicFileWriter.WriteTextAsync(Path.Combine(outputDirectory, "renditionproof-audio-analysis.csv"), audioCsv.ToString(), cancellationToken).ConfigureAwait(false);

        var voiceCsv = new StringBuilder("source_id,locale,asset,model_version,segment_index,start_seconds,end_seconds,duration_seconds,confidence,error\r\n");
        foreach (var asset in result.Assets.Where(static asset => asset.VoiceActivity is not null || !string.IsNullOrWhiteSpace(asset.VoiceActivityError)))
        {
            var activity = asset.VoiceActivity;
            // An asset with only an error, or with zero segments, still gets one row with empty
            // index and timing columns, so it still appears in the report.
            if (activity is null || activity.Segments.Count == 0)
            {
                AppendVoiceRow(voiceCsv, asset, activity?.ModelVersion, null, null);
                continue;
            }

            // Emits one row per segment. The index is passed zero-based and printed one-based.
            for (var index = 0; index < activity.Segments.Count; index++)
                AppendVoiceRow(voiceCsv, asset, activity.ModelVersion, index, activity.Segments[index]);
        }
        await AtomicFileWriter.WriteTextAsync(Path.Combine(outputDirectory, "renditionproof-voice-activity.csv"), voiceCsv.ToString(), cancellationToken).ConfigureAwait(false);

        var regressionCsv = new StringBuilder("change,rule_id,rule_version,previous_status,current_status,previous_severity,current_severity,previous_message,current_message,assets,baseline_sha256\r\n");
        // Without a regression, the file is still written with only its header, so all four files
        // exist after every successful run.
        if (result.Regression is not null)
            foreach (var item in result.Regression.Items)
                regressionCsv.Append(Csv(item.Change.ToString())).Append(',')
                    .Append(Csv(item.RuleId)).Append(',')
                    .Append(item.RuleVersion.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(item.PreviousStatus?.ToString())).Append(',')
                    .Append(Csv(item.CurrentStatus?.ToString())).Append(',')
                    .Append(Csv(item.PreviousSeverity?.ToString())).Append(',')
                    .Append(Csv(item.CurrentSeverity?.ToString())).Append(',')
                    .Append(Csv(item.PreviousMessage)).Append(',')
                    .Append(Csv(item.CurrentMessage)).Append(',')
                    .Append(Csv(string.Join(" | ", item.AssetKeys))).Append(',')
                    .Append(Csv(result.Regression.BaselineSha256)).Append("\r\n");
        await AtomicFileWriter.WriteTextAsync(Path.Combine(outputDirectory, "renditionproof-regression.csv"), regressionCsv.ToString(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null becomes an empty quoted field, and embedded quotes are doubled. For example, He said
    /// "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Keys are sorted ordinally and case-insensitively, so the output does not depend on
    /// dictionary order. For example, {b=2, A=1} gives "A=1 | b=2".
    /// </summary>
    internal static string FormatEvidence(IReadOnlyDictionary<string, string> evidence) =>
        string.Join(" | ", evidence.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(static pair => $"{pair.Key}={pair.Value}"));

    /// <summary>
    /// The "0.###" format rounds to at most three decimals and drops trailing zeros: 1.23456 gives
    /// "1.235" and 2.0 gives "2". Null stays null, and Csv turns it into an empty field.
    /// </summary>
    private static string? Number(double? value) => value?.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// This non-nullable overload is the one the method group in the channel RMS Select resolves
    /// to.
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null segmentIndex stays null through the lifted +1, which leaves the segment column empty.
    /// Duration is end minus start, so a segment from 1.25 to 3.5 gives "2.25".
    /// </summary>
    private static void AppendVoiceRow(StringBuilder csv, AssetRecord asset, string? modelVersion, int? segmentIndex, VoiceActivitySegment? segment) => csv.Append(Csv(asset.SourceId)).Append(',')
        .Append(Csv(asset.Locale)).Append(',')
        .Append(Csv(asset.FullPath)).Append(',')
        .Append(Csv(modelVersion)).Append(',')
        .Append(Csv((segmentIndex + 1)?.ToString(CultureInfo.InvariantCulture))).Append(',')
        .Append(Csv(Number(segment?.StartSeconds))).Append(',')
        .Append(Csv(Number(segment?.EndSeconds))).Append(',')
        .Append(Csv(Number(segment is null ? null : segment.EndSeconds - segment.StartSeconds))).Append(',')
        .Append(Csv(Number(segment?.Confidence))).Append(',')
        .Append(Csv(asset.VoiceActivityError)).Append("\r\n");
}
