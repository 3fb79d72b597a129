using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace RenditionProof.Core;

public sealed record SubtitleCue(
    int Index,
    int LineNumber,
    double StartSeconds,
    double EndSeconds);

/// <summary>
/// CueIndex is null when the issue belongs to no single cue.
/// </summary>
public sealed record SubtitleParseIssue(
    string Code,
    int LineNumber,
    int? CueIndex,
    string Message);

public sealed record SubtitleParseResult(
    IReadOnlyList<SubtitleCue> Cues,
    IReadOnlyList<SubtitleParseIssue> Issues,
    bool EvidenceAvailable);

/// <summary>
/// Reads cue timings from SRT (.srt) and WebVTT (.vtt) files of at most 10 MiB, decoded as strict
/// UTF-8 (BOM optional) or, for SRT only, BOM-marked UTF-16 LE or BE; WebVTT is UTF-8 by definition.
/// An unsupported extension throws NotSupportedException. A file too large, denied by security
/// policy or not validly encoded gives no evidence and one UNAVAILABLE issue; a second timing line
/// inside one cue block (a missing blank separator) gives no evidence with BOUNDARIES as the first
/// issue. Otherwise cues with parseable times are returned, reversed ones included, beside issues
/// coded TIMESTAMP, REVERSED, ZERO_DURATION, ORDER (a start before the previous cue's start; overlap
/// alone is not an issue) and STRUCTURE. Line numbers are 1-based; cue indexes count the cue blocks
/// of the file from 1.
/// </summary>
public static class SubtitleParser
{
    private const long MaximumFileBytes = 10L * 1024 * 1024;
    // Four groups per time: hours, minutes, seconds, milliseconds; WebVTT hours are optional.
    private const string SrtTime = "([0-9]{2,}):([0-5][0-9]):([0-5][0-9]),([0-9]{3})";
    private const string VttTime = "(?:([0-9]{2,}):)?([0-5][0-9]):([0-5][0-9])\\.([0-9]{3})";
    private static readonly Regex SrtTiming = new($"^{SrtTime}[ \t]*-->[ \t]*{SrtTime}$", RegexOptions.CultureInvariant);
    // WebVTT cue settings (align:start, position:10% ...) may follow the end time.
    private static readonly Regex VttTiming = new($"^{VttTime}[ \t]+-->[ \t]+{VttTime}(?:[ \t].*)?$", RegexOptions.CultureInvariant);
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static SubtitleParseResult ParseFile(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".srt" or ".vtt")) throw new NotSupportedException($"Unsupported subtitle extension '{extension}'.");
        var vtt = extension == ".vtt";
        string? text;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaximumFileBytes) return Unavailable("The subtitle file exceeds the 10 MiB limit.");
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            text = Decode(bytes, vtt);
        }
        catch (SecurityException) { return Unavailable("The subtitle file could not be read."); }
        catch (DecoderFallbackException) { text = null; }
        if (text == null) return Unavailable("The subtitle text is not valid UTF-8 or BOM-marked UTF-16 SRT.");

        var lines = text.ReplaceLineEndings("\n").Split('\n');
        var cues = new List<SubtitleCue>();
        var issues = new List<SubtitleParseIssue>();
        var cueNumber = 0;
        var blockStart = 0;
        for (var firstBlock = true; ; firstBlock = false)
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (blockStart < lines.Length && string.IsNullOrWhiteSpace(lines[blockStart])) blockStart++;
            if (blockStart == lines.Length) break;
            var start = blockStart;
            var end = start;
            while (end < lines.Length && !string.IsNullOrWhiteSpace(lines[end])) end++;
            blockStart = end;
            var timing = Array.FindIndex(lines, start, end - start, line => line.Contains("-->", StringComparison.Ordinal));
            if (vtt && firstBlock)
            {
                if (!IsKeyword(lines[start], "WEBVTT")) issues.Add(new("STRUCTURE", start + 1, null, "The WebVTT header line is missing."));
                // A timing line in the header block means the first cue lacks its blank separator.
                else if (timing >= 0) return Boundaries(timing, null, cues, issues);
                else continue;
            }
            if (vtt && (IsKeyword(lines[start], "NOTE") || IsKeyword(lines[start], "STYLE") || IsKeyword(lines[start], "REGION"))) continue;

            cueNumber++;
            if (timing < 0) { issues.Add(new("STRUCTURE", start + 1, cueNumber, "The cue block has no timing line.")); continue; }
            var second = Array.FindIndex(lines, timing + 1, end - timing - 1, line => line.Contains("-->", StringComparison.Ordinal));
            if (second >= 0) return Boundaries(second, cueNumber, cues, issues);
            // SRT needs exactly a numeric index before the timing line; WebVTT allows one identifier line.
            if (timing > start + 1 || (!vtt && (timing == start || !int.TryParse(lines[start].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))))
                issues.Add(new("STRUCTURE", start + 1, cueNumber, vtt ? "The cue block has text before its timing line." : "The SRT cue block does not start with a numeric index."));

            var match = (vtt ? VttTiming : SrtTiming).Match(lines[timing].Trim());
            if (!match.Success) { issues.Add(new("TIMESTAMP", timing + 1, cueNumber, "The timing line cannot be parsed.")); continue; }
            var cue = new SubtitleCue(cueNumber, timing + 1, Seconds(match, 1), Seconds(match, 5));
            if (cue.EndSeconds < cue.StartSeconds) issues.Add(new("REVERSED", cue.LineNumber, cueNumber, "The cue ends before it starts."));
            else if (cue.EndSeconds == cue.StartSeconds) issues.Add(new("ZERO_DURATION", cue.LineNumber, cueNumber, "The cue has zero duration."));
            if (cues.Count > 0 && cue.StartSeconds < cues[^1].StartSeconds) issues.Add(new("ORDER", cue.LineNumber, cueNumber, "The cue starts before the previous cue."));
            cues.Add(cue);
        }
        return new(cues, issues, true);
    }

    private static string? Decode(byte[] bytes, bool vtt)
    {
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return StrictUtf8.GetString(bytes, 3, bytes.Length - 3);
        // UTF-16 is never guessed: only a BOM selects it.
        if (bytes is [0xFF, 0xFE, ..] or [0xFE, 0xFF, ..])
            return vtt ? null : new UnicodeEncoding(bytes[0] == 0xFE, false, true).GetString(bytes, 2, bytes.Length - 2);
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>The keyword alone on its line or followed by a space or tab, as WebVTT block headers are.</summary>
    private static bool IsKeyword(string line, string keyword) =>
        line.StartsWith(keyword, StringComparison.Ordinal) && (line.Length == keyword.Length || line[keyword.Length] is ' ' or '\t');

    /// <summary>Whole milliseconds first, so equal timestamps compare equal as seconds.</summary>
    private static double Seconds(Match match, int group)
    {
        var hours = match.Groups[group].Success ? double.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0d;
        var milliseconds = ((hours * 60 + Number(match, group + 1)) * 60 + Number(match, group + 2)) * 1000 + Number(match, group + 3);
        return milliseconds / 1000d;
    }

    private static int Number(Match match, int group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

    /// <summary>The line is 0-based here and stored 1-based.</summary>
    private static SubtitleParseResult Boundaries(int line, int? cueIndex, List<SubtitleCue> cues, List<SubtitleParseIssue> issues) =>
        new(cues, [new("BOUNDARIES", line + 1, cueIndex, "A timing line appears inside a cue block; a blank separator line is missing."), .. issues], false);

    /// <summary>A file-level issue, so its line number is 0.</summary>
    private static SubtitleParseResult Unavailable(string message) => new([], [new("UNAVAILABLE", 0, null, message)], false);
}
