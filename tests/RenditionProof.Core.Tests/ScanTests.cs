/*
 * Runs the scan pipeline end to end on media generated by FFmpeg. A mixed project must yield
 * duration, duplicate, empty and missing-path findings plus HTML and CSV reports, and its JSON
 * report then serves as the baseline for a second scan. Other tests cancel a run during
 * publishing, check the silence and clipping rules on synthetic WAVE files, and check that the
 * progress state only moves forward.
 */
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class ScanTests
{
    [Fact]
    public async Task ScanWritesReportsAndTheJsonReportIsTheNextBaseline()
    {
        using var media = new TestMedia();
        // The 2 s master against the 4 s French rendition gives the duration finding.
        var master = media.Video("master/master.mp4", 2);
        var french = media.Video("fr/fr.mp4", 4);
        // A byte-identical copy of the French file, which is what the duplicate rule reports.
        File.Copy(french, media.PathOf("de/de.mp4"));
        // A zero-byte file, for the empty-asset rule.
        File.WriteAllBytes(media.PathOf("it/it.mp4"), []);
        // PathOf creates the Spanish folder but no file, which gives the input path finding.
        var project = TestMedia.Project(master, InputKind.Video,
            TestMedia.Rendition("fr", french, InputKind.Video),
            TestMedia.Rendition("de", media.PathOf("de/de.mp4"), InputKind.Video),
            TestMedia.Rendition("it", media.PathOf("it/it.mp4"), InputKind.Video),
            TestMedia.Rendition("es", media.PathOf("es/missing.mp4"), InputKind.Video));
        var output = media.PathOf("out");

        // Scans the project, then writes all reports with the branding into the output folder,
        // returning both the scan result and the summary.
        var run = await ScanReportRunner.RunAsync(ScanPipeline.CreateDefault(output), CompositeReportWriter.CreateDefault(new ReportBranding("Studio North", "#112233")),
            project, output, null, CancellationToken.None);

        var rules = run.Result.Findings.Select(finding => finding.RuleId).ToList();
        Assert.Contains("RP.MEDIA.DURATION", rules);
        Assert.Contains("RP.ASSET.DUPLICATE", rules);
        Assert.Contains("RP.ASSET.EMPTY", rules);
        Assert.Contains("RP.INPUT.PATH", rules);
        Assert.Equal(FindingStatus.Fail, run.Summary.Status);
        Assert.Contains("Studio North", File.ReadAllText(Path.Combine(output, "renditionproof-report.html")));
        Assert.True(File.Exists(Path.Combine(output, "renditionproof-findings.csv")));
        // No staging folder may survive a finished run.
        Assert.Empty(Directory.GetDirectories(output, ".renditionproof-staging-*"));

        // Points at the JSON report just written, so the next scan compares against it.
        project.PreviousScanPath = Path.Combine(output, JsonReportWriter.FileName);
        // The files are unchanged, so with this flag set the second scan is expected to raise the
        // previous-version warning.
        project.Renditions[0].ExpectChangedFromPrevious = true;
        var next = await ScanPipeline.CreateDefault(output).ScanAsync(project);

        Assert.Contains(next.Findings, finding => finding.RuleId == "RP.VERSION.PREVIOUS" && finding.Status == FindingStatus.Warning);
        Assert.NotNull(next.Regression);
        // Every non-pass finding of the first run comes back, so all of them count as persistent.
        Assert.Equal(run.Result.Findings.Count(finding => finding.Status != FindingStatus.Pass), next.Regression.PersistentCount);
        // The CSV report is not accepted as a baseline, and loading it yields null rather than an
        // exception.
        Assert.Null(await ManifestSerializer.LoadScanBaselineAsync(Path.Combine(output, "renditionproof-findings.csv"), CancellationToken.None));
    }

    [Fact]
    public async Task CancelledRunLeavesNoReportFiles()
    {
        using var media = new TestMedia();
        var project = TestMedia.Project(media.Video("master/master.mp4", 1), InputKind.Video);
        var output = media.PathOf("out");
        var stages = new List<ScanProgressStage>();
        using var cancellation = new CancellationTokenSource();
        // Reports synchronously, so cancellation fires inside the Publishing stage itself rather
        // than later on another thread, as Progress<T> could.
        var progress = new SynchronousProgress(value =>
        {
            stages.Add(value.Stage);
            if (value.Stage == ScanProgressStage.Publishing) cancellation.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ScanReportRunner.RunAsync(
            ScanPipeline.CreateDefault(output), CompositeReportWriter.CreateDefault(), project, output, progress, cancellation.Token));

        // Cancelled must be the last stage reported.
        Assert.Equal(ScanProgressStage.Cancelled, stages[^1]);
        // Neither final reports nor staging folders remain after the cancellation.
        Assert.Empty(Directory.GetFiles(output, "renditionproof-*"));
        Assert.Empty(Directory.GetDirectories(output, ".renditionproof-staging-*"));
    }

    [Fact]
    public async Task AudioChecksFindSilenceAndClipping()
    {
        using var media = new TestMedia();
        // anullsrc gives a silent master; volume=20 scales the sine twentyfold, so the 16-bit
        // samples clip.
        var silent = media.Audio("master/silent.wav", "anullsrc=r=48000:cl=stereo", 2);
        var clipped = media.Audio("fr/clipped.wav", "sine=frequency=440:sample_rate=48000", 2, "volume=20");
        var project = TestMedia.Project(silent, InputKind.Audio, TestMedia.Rendition("fr", clipped, InputKind.Audio));
        // Turns on the audio quality expectations so the silence and clipping rules apply to these
        // files.
        project.Expectations.AudioQuality.Enabled = true;

        var result = await ScanPipeline.CreateDefault(media.PathOf("out")).ScanAsync(project);

        Assert.Contains(result.Findings, finding => finding.RuleId == "RP.AUDIO.SILENCE_ALL" && finding.AssetPaths.SequenceEqual([silent]));
        Assert.Contains(result.Findings, finding => finding.RuleId == "RP.AUDIO.CLIPPING" && finding.AssetPaths.SequenceEqual([clipped]));
        // All files are new, so no asset reused a cached proxy.
        Assert.All(result.Assets, asset => Assert.False(asset.AudioAnalysis!.ProxyCacheHit));
    }

    [Fact]
    public void ProgressStateRefusesUpdatesAfterATerminalStageOrGoingBack()
    {
        var state = new ScanProgressState();

        // Analysis at 2 of 5 is accepted; a lower count or a step back to Discovery is refused;
        // Completed is accepted, and nothing is taken after it.
        Assert.True(state.TryApply(new ScanProgress(2, 5, "analysing")));
        Assert.False(state.TryApply(new ScanProgress(1, 5, "late analysis")));
        Assert.False(state.TryApply(new ScanProgress(0, 0, "discovery", ScanProgressStage.Discovery)));
        Assert.True(state.TryApply(new ScanProgress(0, 0, "done", ScanProgressStage.Completed)));
        Assert.False(state.TryApply(new ScanProgress(5, 5, "late", ScanProgressStage.Analysis)));
    }

    private sealed class SynchronousProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
