/*
 * Runs the subtitle timing rule on one subtitle per test, written to a temporary file, against a
 * 10 s master video. SRT cues that end before they start or past the master's end fail in UTF-8
 * and in both UTF-16 byte orders. VTT problems are reported per cue with line numbers. Ambiguous
 * cue boundaries or invalid UTF-8 give one unknown read finding instead.
 */
using System.Text;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class SubtitleTests
{
    [Fact]
    public void SrtReversedAndOverrunningCuesFailInAnySupportedEncoding()
    {
        // Cue 2 ends at 4 s, before its 5 s start; cue 3 ends at 12.5 s, beyond the 10 s master.
        const string srt = "1\r\n00:00:01,000 --> 00:00:02,000\r\nHello\r\n\r\n2\r\n00:00:05,000 --> 00:00:04,000\r\nBack\r\n\r\n3\r\n00:00:08,000 --> 00:00:12,500\r\nLate\r\n";
        // The UTF-16 variants carry their byte order mark ahead of the text.
        foreach (var bytes in new[] { Encoding.UTF8.GetBytes(srt), [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(srt)],
            [.. Encoding.BigEndianUnicode.GetPreamble(), .. Encoding.BigEndianUnicode.GetBytes(srt)] })
        {
            var findings = Evaluate("fr.srt", bytes);
            Assert.Equal([("RP.SUBTITLE.REVERSED", FindingStatus.Fail), ("RP.SUBTITLE.RANGE", FindingStatus.Fail)], findings.Select(f => (f.RuleId, f.Status)));
            Assert.Equal(("6", "2"), (findings[0].Evidence["lineNumber"], findings[0].Evidence["cueIndex"]));
            Assert.Equal(("3", "12.5"), (findings[1].Evidence["cueIndex"], findings[1].Evidence["endSeconds"]));
        }
    }

    [Fact]
    public void VttBadTimestampZeroDurationAndOrderAreReportedPerCue()
    {
        // The header text, the STYLE and NOTE blocks and the "intro" identifier are skipped, and
        // cue 1 is fine. Cue 2 has zero length, cue 3 starts at 0.5 s before cue 2's 3 s, and cue
        // 4 uses a comma as its decimal separator.
        const string vtt = "WEBVTT - demo\n\nSTYLE\n::cue { color: red }\n\nNOTE skipped\n\nintro\n00:01.000 --> 00:02.000 align:start\nHi\n\n"
            + "00:00:03.000 --> 00:00:03.000\nBlink\n\n00:00.500 --> 00:03.000\nEarly\n\n00:05,000 --> 00:06.000\nComma\n";
        var findings = Evaluate("fr.vtt", Encoding.UTF8.GetBytes(vtt));
        Assert.Equal([("RP.SUBTITLE.TIMESTAMP", FindingStatus.Warning, "ZERO_DURATION", "2"), ("RP.SUBTITLE.ORDER", FindingStatus.Warning, "ORDER", "3"),
            ("RP.SUBTITLE.TIMESTAMP", FindingStatus.Fail, "TIMESTAMP", "4")], findings.Select(f => (f.RuleId, f.Status, f.Actual, f.Evidence["cueIndex"])));
        Assert.Equal("18", findings[2].Evidence["lineNumber"]);
    }

    [Fact]
    public void AmbiguousBoundariesAndInvalidUtf8LeaveTheSubtitleUnread()
    {
        var merged = Evaluate("fr.srt", Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\nOne\n2\n00:00:03,000 --> 00:00:04,000\nTwo\n"));
        Assert.Equal([("RP.SUBTITLE.READ", FindingStatus.Unknown, "ambiguous-cue-boundaries", "5")], merged.Select(f => (f.RuleId, f.Status, f.Actual, f.Evidence["lineNumber"])));
        // The lead byte 0xC3 is followed by a byte that cannot continue it, so the file cannot be
        // decoded.
        var invalid = Evaluate("fr.srt", [.. Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\n"), 0xC3, 0x28, (byte)'\n']);
        Assert.Equal([("RP.SUBTITLE.READ", FindingStatus.Unknown, "unavailable")], invalid.Select(f => (f.RuleId, f.Status, f.Actual)));
    }

    /// <summary>Runs the rule on one confirmed rendition subtitle against a 10 s master video.</summary>
    private static List<Finding> Evaluate(string name, byte[] content)
    {
        var folder = Directory.CreateTempSubdirectory("rp-subtitles-");
        try
        {
            var path = Path.Combine(folder.FullName, name);
            File.WriteAllBytes(path, content);
            // A Video master and a confirmed "fr" rendition; the master asset's 10 s duration is
            // the limit that cue ends are checked against.
            var project = new ProjectSpec { Master = new InputSpec { Kind = InputKind.Video }, Renditions = [new RenditionSpec { Id = "fr", Confirmed = true }] };
            AssetRecord[] assets = [new() { SourceId = "master", IsMaster = true, Kind = AssetKind.Video, FullPath = "master.mov", Media = new MediaInfo { DurationSeconds = 10 } },
                new() { SourceId = "fr", Kind = AssetKind.Subtitle, FullPath = path }];
            // The findings are copied into a list before the finally block deletes the folder.
            return [.. new SubtitleTimingRule().Evaluate(new ScanContext(project, assets, null, CancellationToken.None))];
        }
        finally { folder.Delete(true); }
    }
}
