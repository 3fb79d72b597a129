/*
 * Drives batch scanning, watch-folder intake, the environment doctor and diagnostic bundle export
 * through the core, using media generated by TestMedia. SaveManifestAsync writes a project
 * manifest with a master and one rendition, and RunProjectAsync loads a manifest, checks the tools
 * it needs and scans it to reports. The batch and watch tests both route each project through
 * RunProjectAsync. The doctor and scan paths call the ffprobe and ffmpeg commands, so those tools
 * must be reachable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

/// <summary>
/// Batch, watch and diagnostics runs, each driven the way its desktop window drives the core.
/// </summary>
public sealed class WorkflowTests
{
    [Fact]
    public async Task BatchOfTwoProjectsIsSummarisedSavedAndRendered()
    {
        using var media = new TestMedia();
        var good = await SaveManifestAsync(media, "projects/good.json");
        var broken = media.PathOf("projects/broken.json");
        // Truncated JSON makes the manifest load throw InvalidDataException, which is recorded
        // below as an input error.
        File.WriteAllText(broken, "{ \"name\": ");
        var outputRoot = media.PathOf("batch");
        var results = new List<BatchScanProjectResult>();
        // The good project is processed first, so the broken one is Projects[1] in the assertions.
        foreach (var (path, output) in new[] { (good, Path.Combine(outputRoot, "good")), (broken, Path.Combine(outputRoot, "broken")) })
        {
            try
            {
                var run = await RunProjectAsync(path, output, CancellationToken.None);
                // A scan whose summary status is Fail counts as FindingsFailed; any other status
                // counts as Completed.
                results.Add(new BatchScanProjectResult { ProjectPath = path, OutputPath = output, Summary = run.Summary,
                    Status = run.Summary.Status == FindingStatus.Fail ? BatchScanProjectStatus.FindingsFailed : BatchScanProjectStatus.Completed });
            }
            catch (InvalidDataException exception)
            {
                // Input errors carry no Summary, so the totals below fall back to 0 for them
                // through ?? 0.
                results.Add(new BatchScanProjectResult { ProjectPath = path, OutputPath = output, Status = BatchScanProjectStatus.InputError, Error = exception.Message });
            }
        }
        var document = new BatchScanSummaryDocument
        {
            StartedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1), CompletedAtUtc = DateTimeOffset.UtcNow, OutputRoot = outputRoot,
            ProjectJobs = 1, AssetJobsPerProject = 2, Projects = results,
            Summary = new BatchScanTotals
            {
                ProjectCount = 2, CompletedCount = results.Count(result => result.Status == BatchScanProjectStatus.Completed),
                FindingsFailedCount = results.Count(result => result.Status == BatchScanProjectStatus.FindingsFailed), InputErrorCount = 1,
                AssetCount = results.Sum(result => result.Summary?.AssetCount ?? 0), FailCount = results.Sum(result => result.Summary?.FailCount ?? 0),
                WarningCount = results.Sum(result => result.Summary?.WarningCount ?? 0), UnknownCount = results.Sum(result => result.Summary?.UnknownCount ?? 0)
            }
        };

        await BatchScanSummarySerializer.SaveAsync(document, outputRoot);
        var loaded = await BatchScanSummarySerializer.LoadAsync(Path.Combine(outputRoot, BatchScanSummarySerializer.FileName));
        // The HTML is rendered from the reloaded document, so it reflects what survived the save
        // and load round trip.
        await BatchScanHtmlWriter.WriteAsync(loaded, outputRoot, new ReportBranding("Studio North"));

        Assert.Equal(BatchScanProjectStatus.InputError, loaded.Projects[1].Status);
        // Two assets: the master and the "fr" rendition.
        Assert.Equal(2, loaded.Projects[0].Summary!.AssetCount);
        var html = File.ReadAllText(Path.Combine(outputRoot, BatchScanHtmlWriter.FileName));
        // The batch page links to each project's report by a path relative to the output root.
        Assert.Contains("good/renditionproof-report.html", html);
        Assert.Contains("Studio North", html);
    }

    [Fact]
    public async Task WatchPassRecordsOutcomesSkipsUnchangedManifestsAndGuardsRetention()
    {
        using var media = new TestMedia();
        var intake = media.PathOf("intake");
        var output = media.PathOf("watch-results");
        await SaveManifestAsync(media, "intake/a.json");
        // An intake file that will not load as a manifest, expected to be recorded as an input
        // error.
        File.WriteAllText(Path.Combine(intake, "b.json"), "not a manifest");
        // The state comes from the output folder; the first pass below adds its entries to this
        // same object, which later assertions read.
        var state = await WatchStateSerializer.LoadAsync(output);
        // Callback the processor runs for each manifest it scans; it reports whether the scan
        // summary status is Fail.
        async Task<bool> ScanAsync(WatchManifestSnapshot snapshot, string reportOutput, CancellationToken token) =>
            (await RunProjectAsync(snapshot.Path, reportOutput, token)).Summary.Status == FindingStatus.Fail;

        var first = await WatchIntakeProcessor.ProcessOnceAsync(intake, output, ["*.json"], TimeSpan.Zero, state, ScanAsync);
        await WatchStateHtmlWriter.WriteAsync(state, output);
        // State is reloaded from disk, so skipping unchanged manifests depends on the first pass
        // having persisted its state there.
        var second = await WatchIntakeProcessor.ProcessOnceAsync(intake, output, ["*.json"], TimeSpan.Zero, await WatchStateSerializer.LoadAsync(output), ScanAsync);

        // The first pass handles both manifests with one input error, while the second reports
        // both as unchanged.
        Assert.Equal(new WatchCycleSummary(2, 0, 1, 0), first);
        Assert.Equal(new WatchCycleSummary(0, 0, 0, 2), second);
        Assert.True(File.Exists(Path.Combine(output, WatchStateHtmlWriter.FileName)));
        var completed = state.Entries.Single(entry => entry.Outcome == WatchIntakeOutcome.Completed);
        // An entry whose output lies inside the managed output folder passes validation and gets
        // its own path back.
        Assert.Equal(completed.OutputPath, WatchOutputRetention.ValidateManagedOutputDirectory(output, state, completed));
        var failed = state.Entries.Single(entry => entry.Outcome == WatchIntakeOutcome.InputError);
        Assert.NotNull(failed.Error);
        // Pointing an entry outside the watch output folder must make validation throw, so
        // retention cannot act on folders it does not manage.
        failed.OutputPath = media.PathOf("elsewhere");
        Assert.Throws<InvalidOperationException>(() => WatchOutputRetention.ValidateManagedOutputDirectory(output, state, failed));
    }

    [Fact]
    public async Task DoctorPassesRealToolsAndFailsAMissingCommand()
    {
        using var media = new TestMedia();
        var doctor = new EnvironmentDoctor();

        var ready = await doctor.CheckAsync("ffprobe", "ffmpeg", media.Root);
        // A command name that cannot resolve must fail only the ffmpeg check.
        var missing = await doctor.CheckAsync("ffprobe", "renditionproof-no-such-ffmpeg", media.Root);

        Assert.Equal(DoctorCheckStatus.Pass, ready.Checks.Single(check => check.Id == "RP.DOCTOR.FFPROBE").Status);
        Assert.Equal(DoctorCheckStatus.Pass, ready.Checks.Single(check => check.Id == "RP.DOCTOR.FFMPEG").Status);
        // With default arguments and the media root as application folder, the voice-activity
        // check is Skipped rather than failed.
        Assert.Equal(DoctorCheckStatus.Skipped, ready.Checks.Single(check => check.Id == "RP.DOCTOR.VAD").Status);
        Assert.Equal(DoctorCheckStatus.Fail, missing.Checks.Single(check => check.Id == "RP.DOCTOR.FFMPEG").Status);
    }

    [Fact]
    public async Task DiagnosticBundleHasMatchingChecksumsAndRedactedValues()
    {
        using var media = new TestMedia();
        var bundle = media.PathOf("support/bundle.zip");

        var result = await new DiagnosticBundleExporter().ExportAsync(new DiagnosticBundleOptions
        {
            OutputPath = bundle,
            FfprobeCommand = "/opt/tools/ffprobe",
            ApplicationDirectory = media.Root,
            Preferences = new UserPreferences { RecentProjectPath = "/home/editor/secret-project.json", StudioName = "Secret Studio", ReportAccentColor = "#abcdef" }
        });

        using var archive = ZipFile.OpenRead(bundle);
        string Read(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        byte[] Bytes(string name) { using var stream = new MemoryStream(); archive.GetEntry(name)!.Open().CopyTo(stream); return stream.ToArray(); }
        // Each checksum line holds a hex digest, two spaces, then an entry name; every listed
        // entry is re-hashed and compared.
        foreach (var line in Read(DiagnosticBundleExporter.ChecksumsEntryName).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split("  ");
            // Digests are compared as lowercase hex.
            Assert.Equal(parts[0], Convert.ToHexString(SHA256.HashData(Bytes(parts[1]))).ToLowerInvariant());
        }
        var diagnostics = Read(DiagnosticBundleExporter.DiagnosticsEntryName);
        Assert.DoesNotContain("secret-project", diagnostics);
        Assert.DoesNotContain("Secret Studio", diagnostics);
        Assert.DoesNotContain("/opt/tools", diagnostics);
        Assert.Contains(DiagnosticBundleExporter.RedactedPath, diagnostics);
        // The exported document holds the accent colour in uppercase.
        Assert.Equal("#ABCDEF", result.Document.Preferences.ReportAccentColor);
        // The returned hash covers the whole zip file on disk, not a single entry.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(bundle))).ToLowerInvariant(), result.Sha256);
    }

    /// <summary>
    /// A saved project whose master and one rendition are short audio files beside the manifest's
    /// folder.
    /// </summary>
    private static async Task<string> SaveManifestAsync(TestMedia media, string relativePath)
    {
        // The master and rendition come from the same sine source; the rendition adds a volume=0.5
        // filter.
        var project = TestMedia.Project(media.Audio("media/master.wav", "sine=frequency=440", 1), InputKind.Audio,
            TestMedia.Rendition("fr", media.Audio("media/fr.wav", "sine=frequency=440", 1, "volume=0.5"), InputKind.Audio));
        var path = media.PathOf(relativePath);
        await new ManifestSerializer().SaveProjectAsync(project, path, CancellationToken.None);
        return path;
    }

    /// <summary>
    /// What BatchScanWindow and WatchFolderWindow do for one project: load it, check the tools it
    /// needs, then scan it to reports.
    /// </summary>
    private static async Task<ScanReportResult> RunProjectAsync(string manifestPath, string outputPath, CancellationToken cancellationToken)
    {
        var project = await new ManifestSerializer().LoadProjectAsync(manifestPath, cancellationToken);
        // The tool checks below are limited to what this project's inputs require.
        var requirements = ProjectToolRequirementResolver.Resolve(project);
        var doctor = await new EnvironmentDoctor().CheckAsync("ffprobe", "ffmpeg", AppContext.BaseDirectory,
            requireFfprobe: requirements.RequireFfprobe, requireFfmpeg: requirements.RequireFfmpeg, requireVoiceActivity: requirements.RequireVoiceActivity,
            cancellationToken: cancellationToken);
        // A missing or failing ffprobe or ffmpeg fails the test here instead of surfacing later as
        // a scan error.
        Assert.DoesNotContain(doctor.Checks, check => check.Id.Contains("FF", StringComparison.Ordinal) && check.Status == DoctorCheckStatus.Fail);
        // Load errors are not caught here; the batch test catches them, and the watch processor
        // records them.
        return await ScanReportRunner.RunAsync(ScanPipeline.CreateDefault(outputPath), CompositeReportWriter.CreateDefault(), project, outputPath, null, cancellationToken);
    }
}
