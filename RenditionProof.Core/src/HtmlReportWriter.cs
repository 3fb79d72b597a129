/*
 * Renders one ScanResult as a single self-contained HTML page with optional studio branding. The
 * page holds a summary, an optional regression section, scan provenance, and findings, audio and
 * voice-activity tables. WriteAsync builds each table body in its own StringBuilder and then
 * places them into one raw-string template. The finished text is written to
 * renditionproof-report.html inside the output directory. Every value taken from the scan is
 * HTML-encoded before it enters the markup; counts and formatted numbers are inserted directly.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;

namespace RenditionProof.Core;

/// <summary>
/// Holds no per-call state beyond the branding, so one instance can write reports for any number of
/// results.
/// </summary>
public sealed class HtmlReportWriter : IReportWriter
{
    private readonly ReportBranding branding;
    /// <summary>
    /// A null argument falls back to a default-constructed ReportBranding, so later code can read
    /// branding without a null check.
    /// </summary>
    public HtmlReportWriter(ReportBranding? branding = null) => this.branding = branding ?? new();

    public async Task WriteAsync(ScanResult result, string outputDirectory, CancellationToken cancellationToken)
    {
        // Creates the folder first so the final write does not fail on a missing directory; an
        // existing folder is left as is.
        Directory.CreateDirectory(outputDirectory);
        var encoder = HtmlEncoder.Default;
        var rows = new StringBuilder();

        foreach (var finding in result.Findings)
        {
            var advice = FindingHandlingAdvice.For(finding);
            // The lowercased status becomes the row's CSS class, and the stylesheet colours only
            // fail, warning and unknown rows. Each row emits eight cells, matching the eight
            // findings headers. The advice block is nested inside the Message cell rather than
            // given its own column.
            rows.Append("<tr class=\"").Append(finding.Status.ToString().ToLowerInvariant()).Append("\">")
                .Append("<td>").Append(encoder.Encode(finding.Status.ToString())).Append("</td>")
                .Append("<td>").Append(encoder.Encode(finding.Severity.ToString())).Append("</td>")
                .Append("<td><code>").Append(encoder.Encode(finding.RuleId)).Append("</code></td>")
                .Append("<td>").Append(encoder.Encode(finding.Message))
                .Append("<details class=\"handling-advice\"><summary>What to do next</summary>")
                .Append("<p class=\"advice-note\">Manual handling advice, not original scan evidence.</p>")
                .Append("<p><strong>").Append(encoder.Encode(advice.Title)).Append("</strong></p>")
                .Append("<p>").Append(encoder.Encode(advice.Explanation)).Append("</p>")
                .Append("<p><strong>Next step:</strong> ").Append(encoder.Encode(advice.NextStep)).Append("</p>")
                .Append("<p class=\"advice-limitations\">").Append(encoder.Encode(advice.Limitations)).Append("</p>")
                .Append("</details></td>")
                .Append("<td>").Append(encoder.Encode(finding.Expected ?? string.Empty)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(finding.Actual ?? string.Empty)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(string.Join(" | ", finding.AssetPaths))).Append("</td>")
                .Append("<td>").Append(encoder.Encode(CsvReportWriter.FormatEvidence(finding.Evidence))).Append("</td></tr>");
        }

        var audioRows = new StringBuilder();
        // Only assets with decoded analysis or a non-blank analysis error get a row. An asset with
        // only an error shows empty numeric cells, because Number(null) returns an empty string.
        foreach (var asset in result.Assets.Where(asset =>
                     asset.AudioAnalysis is not null || !string.IsNullOrWhiteSpace(asset.AudioAnalysisError)))
        {
            var analysis = asset.AudioAnalysis;
            audioRows.Append("<tr>")
                .Append("<td>").Append(encoder.Encode(asset.SourceId)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(asset.Locale ?? string.Empty)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(asset.FullPath)).Append("</td>")
                .Append("<td>").Append(Number(analysis?.DurationSeconds)).Append("</td>")
                .Append("<td>").Append(Number(analysis?.PeakDbFs)).Append("</td>")
                .Append("<td>").Append(Number(analysis?.ClippedSamplePercent)).Append("</td>")
                .Append("<td>").Append(Number(analysis?.MaxSilenceSeconds)).Append("</td>")
                .Append("<td>").Append(Number(analysis?.HeadSilenceSeconds)).Append(" / ").Append(Number(analysis?.TailSilenceSeconds)).Append("</td>")
                .Append("<td>").Append(analysis is null ? string.Empty : encoder.Encode(string.Join(" / ", analysis.ChannelRmsDbFs.Select(Number)))).Append("</td>")
                .Append("<td>").Append(Number(analysis?.ChannelBalanceDb)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(asset.AudioAnalysisError ?? string.Empty)).Append("</td></tr>");
        }

        // The placeholder spans 11 columns to match the audio table's 11 headers; change both
        // together.
        if (audioRows.Length == 0)
            audioRows.Append("<tr><td colspan=\"11\">No decoded audio analysis was produced.</td></tr>");

        var voiceRows = new StringBuilder();
        foreach (var asset in result.Assets.Where(asset =>
                     asset.VoiceActivity is not null || !string.IsNullOrWhiteSpace(asset.VoiceActivityError)))
        {
            var voiceActivity = asset.VoiceActivity;
            // A missing result or a result with no segments still yields exactly one row, so an
            // asset with only an error, or with no detected speech, stays visible. Its segment
            // cells stay blank.
            if (voiceActivity is null || voiceActivity.Segments.Count == 0)
            {
                AppendVoiceActivityRow(asset, voiceActivity?.ModelVersion, null, null, voiceRows, encoder);
                continue;
            }

            // Each segment gets its own row, and the asset columns and any error text repeat on
            // every row. Three segments therefore produce three rows.
            for (var index = 0; index < voiceActivity.Segments.Count; index++)
            {
                AppendVoiceActivityRow(
                    asset,
                    voiceActivity.ModelVersion,
                    index,
                    voiceActivity.Segments[index],
                    voiceRows,
                    encoder);
            }
        }

        // The placeholder spans the voice table's 10 columns.
        if (voiceRows.Length == 0)
            voiceRows.Append("<tr><td colspan=\"10\">Voice activity analysis was not enabled.</td></tr>");

        // Returns an empty string when there is no baseline, which removes the whole regression
        // section from the page.
        var regressionSection = CreateRegressionSection(result.Regression, encoder);
        // The title is encoded when it is placed in the template. The heading and caption below
        // encode the studio name as they are built, so they are inserted without further encoding.
        var documentTitle = branding.StudioName is null ? "RenditionProof Delivery Report" : branding.StudioName + " — RenditionProof Delivery Report";
        var studioHeading = branding.StudioName is null ? string.Empty : "<div class=\"eyebrow\">" + encoder.Encode(branding.StudioName) + "</div>";
        var studioCaption = branding.StudioName is null ? string.Empty : "Prepared for " + encoder.Encode(branding.StudioName) + ". ";

        // The $$ raw string needs double braces for interpolation, which leaves the CSS's single
        // braces literal. The StringBuilders are inserted through their ToString text.
        var html = $$"""
<!doctype html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1">
  <title>{{encoder.Encode(documentTitle)}}</title>
  <style>
    :root{--accent:{{branding.AccentColor}};font-family:Segoe UI,Arial,sans-serif;color:#172033;background:#f3f6fa}body{margin:0;padding:32px}main{max-width:1440px;margin:auto;background:white;padding:28px;border-top:5px solid var(--accent);border-radius:12px;box-shadow:0 8px 30px #1f2a4414}.eyebrow{color:var(--accent);font-weight:700;letter-spacing:.08em;text-transform:uppercase}h1{margin-top:.25rem}.summary{display:flex;gap:16px;flex-wrap:wrap}.card{padding:12px 16px;background:#eef3f8;border-radius:8px}table{width:100%;border-collapse:collapse;margin-top:24px;font-size:13px}th,td{text-align:left;vertical-align:top;padding:10px;border-bottom:1px solid #dce3ea}th{background:#172033;color:white;position:sticky;top:0}.fail td:first-child{color:#b42318;font-weight:700}.warning td:first-child{color:#b54708;font-weight:700}.unknown td:first-child{color:#475467;font-weight:700}code{font-size:12px}footer{margin-top:24px;color:#667085}
    .handling-advice{margin-top:10px;border-top:1px solid #dce3ea;padding-top:8px}.handling-advice summary{cursor:pointer;color:var(--accent);font-weight:600}.handling-advice p{margin:8px 0}.advice-note,.advice-limitations{color:#667085;font-size:12px}
  </style>
</head>
<body><main>
  {{studioHeading}}
  <h1>RenditionProof Delivery Report</h1>
  <p>Project: <strong>{{encoder.Encode(result.ProjectName)}}</strong></p>
  <div class="summary">
    <div class="card">Status: <strong>{{encoder.Encode(result.Summary.Status.ToString())}}</strong></div>
    <div class="card">Assets: <strong>{{result.Summary.AssetCount}}</strong></div>
    <div class="card">Failures: <strong>{{result.Summary.FailCount}}</strong></div>
    <div class="card">Warnings: <strong>{{result.Summary.WarningCount}}</strong></div>
    <div class="card">Unknown: <strong>{{result.Summary.UnknownCount}}</strong></div>
  </div>
  {{regressionSection}}
  <h2>Scan provenance</h2>
  <table><tbody>
    <tr><th>Host</th><td>{{encoder.Encode(result.Provenance.HostApplication)}}</td><th>Engine</th><td>{{encoder.Encode(result.EngineVersion)}}</td></tr>
    <tr><th>Platform</th><td>{{encoder.Encode(result.Provenance.OperatingSystem + " / " + result.Provenance.ProcessArchitecture)}}</td><th>Framework</th><td>{{encoder.Encode(result.Provenance.FrameworkDescription)}}</td></tr>
    <tr><th>FFprobe</th><td>{{encoder.Encode(Tool(result.Provenance.Ffprobe))}}</td><th>FFmpeg</th><td>{{encoder.Encode(Tool(result.Provenance.Ffmpeg))}}</td></tr>
    <tr><th>Configuration SHA-256</th><td colspan="3"><code>{{encoder.Encode(result.Provenance.ConfigurationSha256)}}</code></td></tr>
    <tr><th>Rules</th><td colspan="3">{{encoder.Encode(string.Join(", ", result.Provenance.Rules.Select(rule => $"{rule.Id}@{rule.Version}")))}}</td></tr>
    <tr><th>VAD models</th><td colspan="3">{{encoder.Encode(string.Join(", ", result.Provenance.VoiceActivityModels))}}</td></tr>
  </tbody></table>
  <table><thead><tr><th>Status</th><th>Severity</th><th>Rule</th><th>Message</th><th>Expected</th><th>Actual</th><th>Assets</th><th>Evidence</th></tr></thead>
  <tbody>{{rows}}</tbody></table>
  <h2>Audio analysis evidence</h2>
  <table><thead><tr><th>Source</th><th>Locale</th><th>Asset</th><th>Duration s</th><th>Peak dBFS</th><th>Clipped %</th><th>Max silence s</th><th>Head / tail s</th><th>Channel RMS dBFS</th><th>Balance dB</th><th>Error</th></tr></thead>
  <tbody>{{audioRows}}</tbody></table>
  <h2>Voice activity evidence</h2>
  <table><thead><tr><th>Source</th><th>Locale</th><th>Asset</th><th>Model</th><th>Segment</th><th>Start s</th><th>End s</th><th>Duration s</th><th>Confidence</th><th>Error</th></tr></thead>
  <tbody>{{voiceRows}}</tbody></table>
  <footer>{{studioCaption}}Generated locally by RenditionProof {{encoder.Encode(result.EngineVersion)}} at {{encoder.Encode(result.CompletedAtUtc.ToString("u", CultureInfo.InvariantCulture))}}. Findings are evidence for human review, not automatic final approval.</footer>
</main></body></html>
""";
        // The output file name is fixed, so each run replaces the previous report in the same
        // directory.
        await AtomicFileWriter.WriteTextAsync(Path.Combine(outputDirectory, "renditionproof-report.html"), html, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Formats with at most three decimals and no trailing zeros, using invariant culture so the
    /// decimal point is always '.'. For example, 1.23456 becomes "1.235" and 2.0 becomes "2"; null
    /// becomes an empty cell.
    /// </summary>
    private static string Number(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The non-nullable overload is needed for the method-group Select over ChannelRmsDbFs, using
    /// the same format.
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prefers the reported version, then the probe error text, and uses "unavailable" only when
    /// both are null.
    /// </summary>
    private static string Tool(ToolProvenanceRecord tool) =>
        tool.Version ?? tool.Error ?? "unavailable";

    /// <summary>
    /// Builds the baseline-comparison block as an HTML fragment that WriteAsync places between the
    /// summary cards and the provenance table.
    /// </summary>
    private static string CreateRegressionSection(FindingRegressionSummary? regression, HtmlEncoder encoder)
    {
        if (regression is null)
            return string.Empty;

        var rows = new StringBuilder();
        foreach (var item in regression.Items)
        {
            rows.Append("<tr><td>").Append(encoder.Encode(item.Change.ToString())).Append("</td>")
                .Append("<td><code>").Append(encoder.Encode($"{item.RuleId}@{item.RuleVersion}")).Append("</code></td>")
                .Append("<td>").Append(encoder.Encode(Status(item.PreviousStatus, item.PreviousSeverity))).Append("</td>")
                .Append("<td>").Append(encoder.Encode(Status(item.CurrentStatus, item.CurrentSeverity))).Append("</td>")
                .Append("<td>").Append(encoder.Encode(item.CurrentMessage ?? item.PreviousMessage ?? string.Empty)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(string.Join(" | ", item.AssetKeys))).Append("</td></tr>");
        }

        // The placeholder spans the six regression columns. It appears only when Items is empty,
        // while the count cards are still shown.
        if (rows.Length == 0)
            rows.Append("<tr><td colspan=\"6\">No actionable findings in either scan.</td></tr>");

        // Uses the same $$ raw-string convention as the main template. The counts come from the
        // summary object and are not recomputed from Items.
        return $$"""
  <h2>Changes since previous approved scan</h2>
  <p>Baseline: <code>{{encoder.Encode(regression.BaselineSha256)}}</code><br>{{encoder.Encode(regression.BaselinePath)}} · Engine {{encoder.Encode(regression.BaselineEngineVersion)}} · {{encoder.Encode(regression.BaselineCompletedAtUtc.ToString("u", CultureInfo.InvariantCulture))}}</p>
  <div class="summary">
    <div class="card">New: <strong>{{regression.NewCount}}</strong></div>
    <div class="card">Status changed: <strong>{{regression.StatusChangedCount}}</strong></div>
    <div class="card">Persistent: <strong>{{regression.PersistentCount}}</strong></div>
    <div class="card">Resolved: <strong>{{regression.ResolvedCount}}</strong></div>
  </div>
  <table><thead><tr><th>Change</th><th>Rule</th><th>Previous</th><th>Current</th><th>Message</th><th>Stable assets</th></tr></thead>
  <tbody>{{rows}}</tbody></table>
""";
    }

    /// <summary>
    /// A status with a value yields "status / severity", and a null severity leaves the text after
    /// the slash empty. A missing status shows as a dash, for example when a finding exists in only
    /// one of the two scans.
    /// </summary>
    private static string Status(FindingStatus? status, FindingSeverity? severity) =>
        status.HasValue ? $"{status} / {severity}" : "—";

    /// <summary>
    /// A null segment index and segment produce the single placeholder-style row, leaving the
    /// segment columns empty.
    /// </summary>
    private static void AppendVoiceActivityRow(
        AssetRecord asset,
        string? modelVersion,
        int? segmentIndex,
        VoiceActivitySegment? segment,
        StringBuilder rows,
        HtmlEncoder encoder)
    {
        rows.Append("<tr>")
            .Append("<td>").Append(encoder.Encode(asset.SourceId)).Append("</td>")
            .Append("<td>").Append(encoder.Encode(asset.Locale ?? string.Empty)).Append("</td>")
            .Append("<td>").Append(encoder.Encode(asset.FullPath)).Append("</td>")
            .Append("<td>").Append(encoder.Encode(modelVersion ?? string.Empty)).Append("</td>")
            .Append("<td>").Append(segmentIndex is null ? string.Empty : (segmentIndex.Value + 1).ToString(CultureInfo.InvariantCulture)).Append("</td>")
            .Append("<td>").Append(Number(segment?.StartSeconds)).Append("</td>")
            .Append("<td>").Append(Number(segment?.EndSeconds)).Append("</td>")
            .Append("<td>").Append(Number(segment is { } value ? value.EndSeconds - value.StartSeconds : null)).Append("</td>")
            .Append("<td>").Append(Number(segment?.Confidence)).Append("</td>")
            .Append("<td>").Append(encoder.Encode(asset.VoiceActivityError ?? string.Empty)).Append("</td></tr>");
    }
}
