/*
 * Renders a validated batch scan summary as one HTML page in the output directory. WriteAsync
 * checks the document with the serializer's EnsureValid, resolves the output directory once, and
 * passes it to CreateHtml. CreateHtml builds one table row per project and calls CreateReportLink
 * to turn each scanned project's output folder into a relative link. The totals cards print the
 * document's own Summary without recomputing it; EnsureValid has already checked those totals
 * against the project rows.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;

namespace RenditionProof.Core;

public static class BatchScanHtmlWriter
{
    /// <summary>
    /// Fixed file name, so repeated calls with the same output directory always target the same
    /// file.
    /// </summary>
    public const string FileName = "renditionproof-batch-summary.html";

    /// <summary>
    /// Renders without studio branding, so the page uses the plain RenditionProof title, eyebrow
    /// and footer.
    /// </summary>
    public static async Task WriteAsync(BatchScanSummaryDocument document, string outputDirectory, CancellationToken cancellationToken = default)
    {
        await WriteAsync(document, outputDirectory, branding: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validation runs before any HTML is built, so an inconsistent document throws
    /// InvalidDataException and this call writes nothing.
    /// </summary>
    public static async Task WriteAsync(BatchScanSummaryDocument document, string outputDirectory, ReportBranding? branding, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        BatchScanSummarySerializer.EnsureValid(document);
        // The absolute directory is both the write target and the base that CreateReportLink
        // measures project output paths from, so links are relative to where the page is written.
        var fullOutput = Path.GetFullPath(outputDirectory);
        // A null branding becomes a ReportBranding with both values null, which CreateHtml treats
        // as unbranded.
        var html = CreateHtml(document, fullOutput, branding ?? new ReportBranding(null, null));
        await AtomicFileWriter.WriteTextAsync(Path.Combine(fullOutput, FileName), html, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Project rows are built first in a StringBuilder, then placed into a raw interpolated
    /// template. In that template double-brace holes take values and single braces stay literal
    /// CSS.
    /// </summary>
    private static string CreateHtml(BatchScanSummaryDocument document, string outputDirectory, ReportBranding branding)
    {
        // Counts are null for input-error projects, whose Summary is null, and print as an em dash
        // instead of 0. Non-null counts use invariant digits.
        static string Number(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "—";
        // Any status other than Completed and FindingsFailed falls through to the Input error
        // label.
        static string StatusLabel(BatchScanProjectStatus status) => status switch
        {
            BatchScanProjectStatus.Completed => "Completed",
            BatchScanProjectStatus.FindingsFailed => "Blocking findings",
            _ => "Input error"
        };
        var encoder = HtmlEncoder.Default;
        var rows = new StringBuilder();
        foreach (var project in document.Projects)
        {
            // Second CSS class on the status pill; it must match the .completed, .failed and
            // .error rules in the style block or the pill loses its colours.
            var status = project.Status switch
            {
                BatchScanProjectStatus.Completed => "completed",
                BatchScanProjectStatus.FindingsFailed => "failed",
                _ => "error"
            };
            var summary = project.Summary;
            var report = CreateReportLink(project, outputDirectory, encoder);
            // The Details cell shows the encoded error text when there is one, otherwise the
            // report link, which is empty for a project without a scan summary.
            var error = project.Error is null ? report : encoder.Encode(project.Error);
            // Text taken from the document is HTML-encoded here. The status class, Number output
            // and error/link markup are appended as they are, because they are fixed tokens,
            // digits or dashes, or already encoded.
            rows.Append("<tr><td>")
                .Append(encoder.Encode(Path.GetFileNameWithoutExtension(project.ProjectPath)))
                .Append("<div class=\"path\">")
                .Append(encoder.Encode(project.ProjectPath))
                .Append("</div></td><td><span class=\"status ")
                .Append(status)
                .Append("\">")
                .Append(encoder.Encode(StatusLabel(project.Status)))
                .Append("</span></td><td>")
                .Append(Number(summary?.AssetCount))
                .Append("</td><td>")
                .Append(Number(summary?.FailCount))
                .Append("</td><td>")
                .Append(Number(summary?.WarningCount))
                .Append("</td><td>")
                .Append(Number(summary?.UnknownCount))
                .Append("</td><td>")
                .Append(error)
                .AppendLine("</td></tr>");
        }

        var totals = document.Summary;
        // With a studio name S, the title reads "S — RenditionProof batch summary", the eyebrow
        // shows S and the footer begins "Prepared for S."; without one the product name is used
        // and the footer prefix is empty.
        var titlePrefix = branding.StudioName is null ? "RenditionProof batch summary" : $"{branding.StudioName} — RenditionProof batch summary";
        var brand = branding.StudioName is null ? "RenditionProof" : branding.StudioName;
        // Encoded here because preparedFor goes into the template without further encoding.
        var preparedFor = branding.StudioName is null ? string.Empty : $"Prepared for {encoder.Encode(branding.StudioName)}. ";
        // The closing quotes' indentation is removed from every template line, and a newline is
        // added so the file ends with a line break.
        return $$"""
        <!doctype html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <meta name="viewport" content="width=device-width, initial-scale=1">
          <title>{{encoder.Encode(titlePrefix)}}</title>
          <style>
            :root{--accent:{{branding.AccentColor}};color-scheme:light;font-family:Segoe UI,Arial,sans-serif;color:#172033;background:#f4f6f9}
            body{margin:0;padding:32px}.shell{max-width:1240px;margin:auto;border-top:5px solid var(--accent);padding-top:22px}.eyebrow{color:var(--accent);font-weight:700;letter-spacing:.08em;text-transform:uppercase}
            h1{margin:.25rem 0;font-size:2rem}.meta{color:#667085;margin-bottom:22px}.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:12px;margin:20px 0}
            .card{background:#fff;border:1px solid #d0d5dd;border-radius:10px;padding:16px}.card strong{display:block;font-size:1.55rem}.card span{color:#667085}
            table{width:100%;border-collapse:collapse;background:#fff;border:1px solid #d0d5dd}th,td{text-align:left;padding:12px;border-bottom:1px solid #eaecf0;vertical-align:top}th{background:#f9fafb;color:#475467}
            .path{color:#667085;font-size:.8rem;word-break:break-all;margin-top:4px}.status{display:inline-block;border-radius:999px;padding:3px 9px;font-weight:600}.completed{background:#ecfdf3;color:#027a48}.failed{background:#fef3f2;color:#b42318}.error{background:#fff6ed;color:#b54708}
            a{color:var(--accent)}footer{color:#667085;margin-top:18px;font-size:.85rem}
          </style>
        </head>
        <body><main class="shell">
          <div class="eyebrow">{{encoder.Encode(brand)}}</div>
          <h1>Batch scan summary</h1>
          <div class="meta">Completed {{encoder.Encode(document.CompletedAtUtc.ToString("u", CultureInfo.InvariantCulture))}} · Engine {{encoder.Encode(document.EngineVersion)}} · {{document.ProjectJobs}} project job(s) × {{document.AssetJobsPerProject}} asset job(s)</div>
          <section class="cards" aria-label="Batch totals">
            <div class="card"><strong>{{totals.ProjectCount}}</strong><span>Projects</span></div>
            <div class="card"><strong>{{totals.CompletedCount}}</strong><span>Completed</span></div>
            <div class="card"><strong>{{totals.FindingsFailedCount}}</strong><span>Blocking projects</span></div>
            <div class="card"><strong>{{totals.InputErrorCount}}</strong><span>Input errors</span></div>
            <div class="card"><strong>{{totals.FailCount}}</strong><span>Failed findings</span></div>
            <div class="card"><strong>{{totals.WarningCount}}</strong><span>Warnings</span></div>
            <div class="card"><strong>{{totals.UnknownCount}}</strong><span>Unknown</span></div>
          </section>
          <table><thead><tr><th>Project</th><th>Outcome</th><th>Assets</th><th>Fails</th><th>Warnings</th><th>Unknown</th><th>Details</th></tr></thead>
            <tbody>{{rows}}</tbody>
          </table>
          <footer>{{preparedFor}}Generated locally by RenditionProof. Findings are evidence for human review, not automatic final approval.</footer>
        </main></body></html>
        """ + Environment.NewLine;
    }

    /// <summary>
    /// Returns Details-cell markup: empty when the project has no scan summary, the encoded path as
    /// plain text when its output folder is not under the page's directory, and otherwise an anchor
    /// to that folder's renditionproof-report.html.
    /// </summary>
    private static string CreateReportLink(BatchScanProjectResult project, string outputDirectory, HtmlEncoder encoder)
    {
        if (project.Summary is null)
        {
            return string.Empty;
        }
        // GetRelativePath returns a rooted path when no relative route exists, for example on
        // another drive. It returns .. or a path starting with .. and a separator when the folder
        // sits above the output directory; all these cases fall back to plain text.
        var relative = Path.GetRelativePath(outputDirectory, project.OutputPath);
        // A folder whose own name merely begins with .. still gets a link, since only .. alone or
        // followed by a separator counts as climbing out.
        if (Path.IsPathRooted(relative) || string.Equals(relative, "..", StringComparison.Ordinal) || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            return encoder.Encode(project.OutputPath);
        }
        // Segments are percent-escaped and joined with forward slashes whatever the platform
        // separator. For example, output C:\out with project folder C:\out\Proj A\run gives
        // Proj%20A/run/renditionproof-report.html. A folder equal to the output directory has
        // relative path ., giving ./renditionproof-report.html.
        var href = string.Join('/', relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries).Append("renditionproof-report.html").Select(Uri.EscapeDataString));
        return $"<a href=\"{encoder.Encode(href)}\">Open report</a>";
    }
}
