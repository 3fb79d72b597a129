/*
 * Renders a watch-state document as one standalone HTML page under an output root. WriteAsync
 * validates the document with WatchStateSerializer.EnsureValid, resolves the root to a full path,
 * builds the markup in CreateHtml and hands the text to AtomicFileWriter. CreateHtml emits one
 * table row per entry, newest first, plus total cards by outcome, and asks CreateReportLink for
 * each row's report cell. Entry values are passed through HtmlEncoder.Default before they enter
 * the markup.
 */
using System.Text;
using System.Text.Encodings.Web;

namespace RenditionProof.Core;

public static class WatchStateHtmlWriter
{
    /// <summary>
    /// Fixed file name joined to the output root, so every call targets the same page.
    /// </summary>
    public const string FileName = "renditionproof-watch-state.html";

    public static async Task WriteAsync(
        WatchStateDocument document,
        string outputRoot,
        ReportBranding? branding = null,
        CancellationToken cancellationToken = default)
    {
        // Validation comes first, so a malformed document throws InvalidDataException before any
        // HTML is built or written.
        WatchStateSerializer.EnsureValid(document);
        // CreateReportLink measures relative paths against this same value, so a relative
        // outputRoot still lines up with the fully qualified OutputPath values that EnsureValid
        // requires.
        var root = Path.GetFullPath(outputRoot);
        // A missing branding object becomes a default ReportBranding, so CreateHtml never has to
        // null-check branding itself.
        var html = CreateHtml(document, root, branding ?? new());
        await AtomicFileWriter.WriteTextAsync(Path.Combine(root, FileName), html, cancellationToken).ConfigureAwait(false);
    }

    private static string CreateHtml(WatchStateDocument document, string outputRoot, ReportBranding branding)
    {
        var encoder = HtmlEncoder.Default;
        var rows = new StringBuilder();
        // Rows are ordered newest first by ProcessedAtUtc; OrderByDescending is stable, so entries
        // with equal times keep their document order.
        foreach (var entry in document.Entries.OrderByDescending(entry => entry.ProcessedAtUtc))
        {
            // CSS class token for the status pill; it must match the .completed, .failed and
            // .error style rules, and every outcome other than Completed or FindingsFailed falls
            // to error.
            var outcome = entry.Outcome switch
            {
                WatchIntakeOutcome.Completed => "completed",
                WatchIntakeOutcome.FindingsFailed => "failed",
                _ => "error"
            };
            // Six cells in header order: file name over full manifest path, outcome pill,
            // processed time in the invariant "u" pattern (space-separated, trailing Z), hash,
            // report link, and error, where a null error gives an empty cell.
            rows.Append("<tr><td>")
                .Append(encoder.Encode(Path.GetFileName(entry.ManifestPath)))
                .Append("<div class=\"path\">").Append(encoder.Encode(entry.ManifestPath)).Append("</div></td>")
                .Append("<td><span class=\"status ").Append(outcome).Append("\">").Append(encoder.Encode(Outcome(entry.Outcome))).Append("</span></td>")
                .Append("<td>").Append(encoder.Encode(entry.ProcessedAtUtc.ToString("u", System.Globalization.CultureInfo.InvariantCulture))).Append("</td>")
                .Append("<td><code>").Append(encoder.Encode(entry.ManifestSha256)).Append("</code></td>")
                .Append("<td>").Append(CreateReportLink(entry, outputRoot, encoder)).Append("</td>")
                .Append("<td>").Append(encoder.Encode(entry.Error ?? string.Empty)).AppendLine("</td></tr>");
        }
        // Placeholder row when there are no entries; colspan 6 spans the six header columns.
        if (rows.Length == 0) rows.Append("<tr><td colspan=\"6\">No manifest content has been processed yet.</td></tr>");
        // EnsureValid admits only defined outcomes, so these three counts add up to the Tracked
        // manifests card, which uses Entries.Count.
        var completed = document.Entries.Count(entry => entry.Outcome == WatchIntakeOutcome.Completed);
        var failed = document.Entries.Count(entry => entry.Outcome == WatchIntakeOutcome.FindingsFailed);
        var errors = document.Entries.Count(entry => entry.Outcome == WatchIntakeOutcome.InputError);
        var studio = branding.StudioName ?? "RenditionProof";
        // With StudioName "Studio A" the title becomes "Studio A — RenditionProof watch state";
        // without one it stays generic.
        var title = branding.StudioName is null
            ? "RenditionProof watch state"
            : $"{branding.StudioName} — RenditionProof watch state";
        // Encoded here because the footer inserts preparedFor as-is; the trailing space separates
        // it from the next sentence.
        var preparedFor = branding.StudioName is null
            ? string.Empty
            : $"Prepared for {encoder.Encode(branding.StudioName)}. ";
        // The $$ raw string treats single braces in the CSS as literal text, so only {{...}} holes
        // interpolate; the rows StringBuilder is turned into text by interpolation, and a newline
        // is appended after the closing tag.
        return $$"""
<!doctype html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{encoder.Encode(title)}}</title>
  <style>
    :root{--accent:{{branding.AccentColor}};color-scheme:light;font-family:Segoe UI,Arial,sans-serif;color:#172033;background:#f4f6f9}
    body{margin:0;padding:32px}.shell{max-width:1280px;margin:auto;border-top:5px solid var(--accent);padding-top:22px}.eyebrow{color:var(--accent);font-weight:700;letter-spacing:.08em;text-transform:uppercase}
    h1{margin:.25rem 0}.meta{color:#667085}.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:12px;margin:20px 0}.card{background:#fff;border:1px solid #d0d5dd;border-radius:10px;padding:16px}.card strong{display:block;font-size:1.55rem}.card span{color:#667085}
    table{width:100%;border-collapse:collapse;background:#fff;border:1px solid #d0d5dd;font-size:13px}th,td{text-align:left;padding:12px;border-bottom:1px solid #eaecf0;vertical-align:top}th{background:#f9fafb;color:#475467}.path{color:#667085;font-size:.8rem;word-break:break-all;margin-top:4px}code{font-size:11px;word-break:break-all}.status{display:inline-block;border-radius:999px;padding:3px 9px;font-weight:600}.completed{background:#ecfdf3;color:#027a48}.failed{background:#fef3f2;color:#b42318}.error{background:#fff6ed;color:#b54708}a{color:var(--accent)}footer{color:#667085;margin-top:18px;font-size:.85rem}
  </style>
</head>
<body><main class="shell">
  <div class="eyebrow">{{encoder.Encode(studio)}}</div>
  <h1>Watch state</h1>
  <div class="meta">Latest processed content per manifest path · Engine {{encoder.Encode(document.EngineVersion)}}</div>
  <section class="cards" aria-label="Watch totals">
    <div class="card"><strong>{{document.Entries.Count}}</strong><span>Tracked manifests</span></div>
    <div class="card"><strong>{{completed}}</strong><span>Completed</span></div>
    <div class="card"><strong>{{failed}}</strong><span>Blocking findings</span></div>
    <div class="card"><strong>{{errors}}</strong><span>Input errors</span></div>
  </section>
  <table><thead><tr><th>Manifest</th><th>Outcome</th><th>Processed UTC</th><th>Manifest SHA-256</th><th>Report</th><th>Error</th></tr></thead>
    <tbody>{{rows}}</tbody>
  </table>
  <footer>{{preparedFor}}Generated locally by RenditionProof. State shows only the latest processed content for each manifest path.</footer>
</main></body></html>
""" + Environment.NewLine;
    }

    /// <summary>
    /// Input-error entries get an empty cell. Otherwise a relative link to the report file in the
    /// entry's output folder is built. Output paths outside the root are shown as encoded plain
    /// text instead of a link.
    /// </summary>
    private static string CreateReportLink(WatchStateEntry entry, string outputRoot, HtmlEncoder encoder)
    {
        if (entry.Outcome == WatchIntakeOutcome.InputError) return string.Empty;
        // Relative to the same full root; an OutputPath equal to the root gives ".", which later
        // yields "./renditionproof-report.html".
        var relative = Path.GetRelativePath(outputRoot, entry.OutputPath);
        // Outside the root means rooted (for example another drive), exactly "..", or starting
        // with ".." plus a separator; a folder actually named "..x" inside the root does not match
        // and stays linkable.
        if (Path.IsPathRooted(relative)
            || string.Equals(relative, "..", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            return encoder.Encode(entry.OutputPath);
        }
        // Splits on both separators, drops empty segments, appends the report file name and
        // percent-escapes each segment before joining with '/'; "show a\ep1" becomes
        // "show%20a/ep1/renditionproof-report.html".
        var destination = string.Join('/', relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries).Append("renditionproof-report.html").Select(Uri.EscapeDataString));
        return $"<a href=\"{encoder.Encode(destination)}\">Open report</a>";
    }

    /// <summary>
    /// Display labels for the status pill; anything other than Completed or FindingsFailed reads
    /// "Input error", matching the error CSS class.
    /// </summary>
    private static string Outcome(WatchIntakeOutcome outcome) => outcome switch
    {
        WatchIntakeOutcome.Completed => "Completed",
        WatchIntakeOutcome.FindingsFailed => "Blocking findings",
        _ => "Input error"
    };
}
