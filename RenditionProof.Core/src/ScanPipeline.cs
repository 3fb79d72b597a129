/*
 * Scans a delivery project by finding its asset files, analysing each one, and turning rule
 * results into a sorted ScanResult. Discovery runs first, one input at a time, for the master and
 * then each rendition; the total progress count depends on how many assets it finds. Assets are
 * then hashed, probed and audio-analysed in parallel, each worker writing only to its own asset
 * record; the shared progress counter is guarded by a lock. Only after every asset is done do the
 * rules run in sequence over one ScanContext. Then findings are sorted, and the summary and the
 * optional regression comparison are built.
 */
using System.Diagnostics;

namespace RenditionProof.Core;

/// <summary>
/// Optional dependencies may be null; the scan then records errors on assets instead of running
/// that analysis. maxConcurrency is not checked here, only when a scan starts.
/// </summary>
public sealed class ScanPipeline(
    IAssetDiscovery assetDiscovery,
    IMediaProbe mediaProbe,
    IHashProvider hashProvider,
    IReadOnlyList<IScanRule> rules,
    string? outputDirectory = null,
    IAudioProxyGenerator? audioProxyGenerator = null,
    IPcmAudioAnalyzer? pcmAudioAnalyzer = null,
    IVoiceActivityDetector? voiceActivityDetector = null,
    IScanProvenanceProvider? provenanceProvider = null,
    int maxConcurrency = 1)
{
    /// <summary>
    /// Wraps the core scan in RuntimeLog.ExecuteAsync under the "pipeline"/"analysis" labels, with
    /// "analysis_completed" as the result label.
    /// </summary>
    public async Task<ScanResult> ScanAsync(
        ProjectSpec project,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        await RuntimeLog.ExecuteAsync(
            "pipeline",
            "analysis",
            () => ScanCoreAsync(project, progress, cancellationToken),
            result: _ => "analysis_completed").ConfigureAwait(false);

    private async Task<ScanResult> ScanCoreAsync(
        ProjectSpec project,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxConcurrency);
        // Runs before any discovery, so a bad output location fails the scan early; CreateDefault
        // puts its hash cache and audio proxies under this directory.
        EnsureOutputOutsideSourceDirectories(project, outputDirectory);
        // A total of 0 marks the discovery phase, whose work size is not yet known.
        progress?.Report(new ScanProgress(0, 0, "Discovering delivery assets; total work is not known yet.", ScanProgressStage.Discovery));
        var result = new ScanResult
        {
            ProjectName = project.Name,
            StartedAtUtc = DateTimeOffset.UtcNow
        };
        result.Provenance = await (provenanceProvider ?? new ScanProvenanceProvider(maxConcurrency: maxConcurrency)).CaptureAsync(project, rules, cancellationToken).ConfigureAwait(false);

        // Called one input at a time, so appending to the shared result lists here is never
        // concurrent. Only a missing path or denied access becomes a finding; other exceptions end
        // the scan.
        async Task DiscoverAsync(ScanResult scanResult, string sourceId, string? locale, bool isMaster, string path, InputKind kind, CancellationToken token)
        {
            try
            {
                var assets = await assetDiscovery.DiscoverAsync(sourceId, locale, isMaster, path, kind, token).ConfigureAwait(false);
                scanResult.Assets.AddRange(assets);
                RuntimeLog.Write("discovery", "input_discovered", paths: [path], count: assets.Count);
            }
            catch (FileNotFoundException exception)
            {
                RuntimeLog.Write("discovery", "input_missing", result: "quality_findings", paths: [path], level: "warning", exception: exception);
                // A missing input is a critical failure, but the scan goes on with the remaining
                // inputs.
                scanResult.Findings.Add(new Finding
                {
                    RuleId = "RP.INPUT.PATH",
                    RuleVersion = 1,
                    Status = FindingStatus.Fail,
                    Severity = FindingSeverity.Critical,
                    Message = exception.Message,
                    Expected = "existing readable file or directory",
                    Actual = path,
                    AssetPaths = [path]
                });
            }
            catch (UnauthorizedAccessException exception)
            {
                RuntimeLog.Write("discovery", "input_access_denied", result: "quality_findings", paths: [path], level: "warning", exception: exception);
                // Access denied is reported as Unknown rather than Fail, because the content could
                // not be judged.
                scanResult.Findings.Add(new Finding
                {
                    RuleId = "RP.INPUT.ACCESS",
                    RuleVersion = 1,
                    Status = FindingStatus.Unknown,
                    Severity = FindingSeverity.High,
                    Message = exception.Message,
                    Expected = "readable input",
                    Actual = path,
                    AssetPaths = [path]
                });
            }
        }

        // The master is discovered first, so its assets come before rendition assets in the list.
        await DiscoverAsync(result, "master", null, true, project.Master.Path, project.Master.Kind, cancellationToken).ConfigureAwait(false);
        foreach (var rendition in project.Renditions)
        {
            await DiscoverAsync(result, rendition.Id, rendition.Locale, false, rendition.Path, rendition.Kind, cancellationToken).ConfigureAwait(false);
        }

        // Each asset gives three progress ticks (hashed, inspected, analysed) and each rule gives
        // one; for example, 4 assets and 10 rules give 22. Math.Max keeps the total at 1 or more
        // when there are no assets and no rules.
        var total = Math.Max(1, result.Assets.Count * 3 + rules.Count);
        progress?.Report(new ScanProgress(0, total, "Starting asset analysis.", ScanProgressStage.Analysis));
        var progressLock = new object();
        var completed = 0;
        // A zero timestamp makes the first elapsed check exceed one second, so the first tick is
        // logged at once.
        var lastProgress = 0L;

        void ReportProgress(string message)
        {
            // Parallel workers call this at the same time; the lock keeps the increment and the
            // reported count consistent.
            lock (progressLock)
            {
                completed++;
                // Logging is throttled to about once per second, while the progress reporter still
                // gets every tick.
                if (Stopwatch.GetElapsedTime(lastProgress) >= TimeSpan.FromSeconds(1))
                {
                    lastProgress = Stopwatch.GetTimestamp();
                    RuntimeLog.Write("pipeline", "analysis_progress", count: completed);
                }
                progress?.Report(new ScanProgress(completed, total, message, ScanProgressStage.Analysis));
            }
        }
        await Parallel.ForEachAsync(
            result.Assets,
            new ParallelOptions { MaxDegreeOfParallelism = maxConcurrency, CancellationToken = cancellationToken },
            async (asset, token) =>
            {
                // Every asset is hashed, whatever its kind.
                asset.Sha256 = await hashProvider.GetSha256Async(asset, token).ConfigureAwait(false);
                ReportProgress($"Hashed {asset.RelativePath}");
                // Only video and audio assets are probed; other kinds keep their Media unset.
                if (asset.Kind is AssetKind.Video or AssetKind.Audio)
                {
                    var probe = await mediaProbe.ProbeAsync(asset.FullPath, token).ConfigureAwait(false);
                    asset.Media = probe.Media;
                    asset.ProbeError = probe.Error;
                    // A failed probe does not throw; its error stays on the asset and processing
                    // continues.
                    if (!probe.Success) RuntimeLog.Write("pipeline", "asset_probe_error", result: "quality_findings", paths: [asset.FullPath], level: "warning");
                }
                ReportProgress($"Inspected {asset.RelativePath}");
                // HasAudio depends on the probe result just stored, so this must come after
                // probing.
                if ((project.Expectations.AudioQuality.Enabled || project.Expectations.VoiceActivity.Enabled) && HasAudio(asset))
                {
                    await AnalyzeAudioAsync(asset, project.Expectations, token).ConfigureAwait(false);
                }
                // Called once this asset's analysis is done, and again for every asset after the
                // rules have run.
                await hashProvider.EnsureSourceUnchangedAsync(asset, token).ConfigureAwait(false);
                if (asset.AudioAnalysisError is not null || asset.VoiceActivityError is not null) RuntimeLog.Write("pipeline", "asset_analysis_error", result: "quality_findings", paths: [asset.FullPath], level: "warning");
                // This tick is reported whatever branches ran, so each asset always adds exactly
                // three ticks.
                ReportProgress($"Analyzed {asset.RelativePath}");
            }).ConfigureAwait(false);

        // With no baseline, previousResult is null for the rules and no regression comparison is
        // made.
        var baseline = await ManifestSerializer.LoadScanBaselineAsync(project.PreviousScanPath, cancellationToken).ConfigureAwait(false);
        var previousResult = baseline?.Result;
        var context = new ScanContext(project, result.Assets, previousResult, cancellationToken);
        // Rules run one after another on fully analysed assets; cancellation is checked before
        // each rule.
        foreach (var rule in rules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Findings.AddRange(rule.Evaluate(context));
            ReportProgress($"Completed {rule.Id}");
        }

        foreach (var asset in result.Assets)
        {
            await hashProvider.EnsureSourceUnchangedAsync(asset, cancellationToken).ConfigureAwait(false);
        }
        await hashProvider.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Orders findings by higher Severity enum value first, then by RuleId (ordinal), then by
        // first asset path (case-insensitive). Findings with no asset paths sort first within
        // their group.
        result.Findings = result.Findings.OrderByDescending(finding => finding.Severity).ThenBy(finding => finding.RuleId, StringComparer.Ordinal).ThenBy(finding => finding.AssetPaths.FirstOrDefault(), StringComparer.OrdinalIgnoreCase).ToList();
        result.CompletedAtUtc = DateTimeOffset.UtcNow;
        // Collects each distinct, non-blank voice-activity model version, sorted ordinally.
        result.Provenance.VoiceActivityModels = result.Assets.Select(asset => asset.VoiceActivity?.ModelVersion).Where(version => !string.IsNullOrWhiteSpace(version)).Cast<string>().Distinct(StringComparer.Ordinal).OrderBy(version => version, StringComparer.Ordinal).ToList();
        // Built after sorting and provenance are final, so the summary sees the finished result.
        result.Summary = ScanSummary.From(result);
        if (baseline is not null)
        {
            result.Regression = FindingRegressionComparer.Compare(result, baseline.Result, baseline.Path, baseline.Sha256);
        }
        // Reports completed equal to total even if the counter and total differ.
        progress?.Report(new ScanProgress(total, total, "Analysis complete; reports have not been published.", ScanProgressStage.Analysis));
        RuntimeLog.Write("pipeline", "analysis_summary", result: "analysis_completed", count: result.Findings.Count);
        return result;
    }

    /// <summary>
    /// Defaults to a concurrency of 2 (the constructor uses 1) and keeps its hash cache under the
    /// output directory. Rules run in the order listed.
    /// </summary>
    public static ScanPipeline CreateDefault(
        string outputDirectory,
        string ffprobePath = "ffprobe",
        string ffmpegPath = "ffmpeg",
        IVoiceActivityDetector? voiceActivityDetector = null,
        TimeSpan? ffprobeTimeout = null,
        TimeSpan? ffmpegTimeout = null,
        int maxConcurrency = 2) => new(
        new AssetDiscovery(),
        new FfprobeClient(ffprobePath, ffprobeTimeout),
        new FileHashCache(Path.Combine(outputDirectory, ".renditionproof-cache", "hashes.json")),
        [
            new InputPresenceRule(),
            new EmptyAssetRule(),
            new SubtitleTimingRule(),
            new ProbeHealthRule(),
            new DuplicateHashRule(),
            new AudioQualityRule(),
            new VoiceActivityHealthRule(),
            new VoiceTimelineComparisonRule(),
            new MediaComparisonRule(),
            new PreviousScanRule()
        ],
        outputDirectory,
        new FfmpegAudioProxyGenerator(outputDirectory, ffmpegPath, ffmpegTimeout),
        new PcmWaveAnalyzer(),
        voiceActivityDetector,
        new ScanProvenanceProvider(ffprobePath, ffmpegPath, ffprobeTimeout, ffmpegTimeout, maxConcurrency),
        maxConcurrency);

    /// <summary>
    /// An audio asset counts without probing; other kinds need a probed stream whose codec type is
    /// exactly "audio".
    /// </summary>
    private static bool HasAudio(AssetRecord asset) =>
        asset.Kind == AssetKind.Audio || (asset.Media?.Streams.Any(stream => stream.CodecType == "audio") ?? false);

    private async Task AnalyzeAudioAsync(AssetRecord asset, ProjectExpectations expectations, CancellationToken cancellationToken)
    {
        // Writes the message only for the analyses that are enabled, so a disabled analysis keeps
        // a null error.
        void RecordAudioFailure(string message)
        {
            if (expectations.AudioQuality.Enabled) asset.AudioAnalysisError = message;
            if (expectations.VoiceActivity.Enabled) asset.VoiceActivityError = message;
        }

        if (audioProxyGenerator is null)
        {
            RecordAudioFailure("No PCM proxy generator is configured.");
            return;
        }

        AudioProxyResult proxy;
        try
        {
            // Only I/O, access and invalid-data exceptions become per-asset errors; any other
            // exception ends the whole scan.
            proxy = await audioProxyGenerator.GenerateAsync(asset, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            RuntimeLog.Write("audio", "proxy_analysis_error", result: "quality_findings", paths: [asset.FullPath], level: "warning", exception: exception);
            RecordAudioFailure(exception.Message);
            return;
        }
        // A proxy that reports success but has no path is treated as a failure too.
        if (!proxy.Success || proxy.Path is null)
        {
            RecordAudioFailure(proxy.Error ?? "PCM proxy generation failed without an error message.");
            return;
        }
        // Both analyses read the same proxy file and fail independently of each other.
        if (expectations.AudioQuality.Enabled)
        {
            if (pcmAudioAnalyzer is null)
            {
                asset.AudioAnalysisError = "No PCM audio analyzer is configured.";
            }
            else
            {
                try
                {
                    asset.AudioAnalysis = await pcmAudioAnalyzer.AnalyzeAsync(proxy.Path, expectations.AudioQuality, cancellationToken).ConfigureAwait(false);
                    // Records whether the proxy was reused, once the analysis result exists.
                    asset.AudioAnalysis.ProxyCacheHit = proxy.CacheHit;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    RuntimeLog.Write("audio", "pcm_analysis_error", result: "quality_findings", paths: [asset.FullPath], level: "warning", exception: exception);
                    asset.AudioAnalysisError = exception.Message;
                }
            }
        }
        if (expectations.VoiceActivity.Enabled)
        {
            if (voiceActivityDetector is null)
            {
                asset.VoiceActivityError = "Voice activity analysis is enabled, but no detector is configured.";
            }
            else
            {
                try
                {
                    asset.VoiceActivity = await voiceActivityDetector.AnalyzeAsync(proxy.Path, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    RuntimeLog.Write("audio", "voice_analysis_error", result: "quality_findings", paths: [asset.FullPath], level: "warning", exception: exception);
                    asset.VoiceActivityError = exception.Message;
                }
            }
        }
    }

    /// <summary>
    /// Rejects an output directory equal to, or inside, any source directory. An output that is a
    /// parent of a source, or on another root, is allowed.
    /// </summary>
    private static void EnsureOutputOutsideSourceDirectories(ProjectSpec project, string? outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath)) return;
        var output = Path.GetFullPath(outputPath);
        foreach (var (sourcePath, kind) in new[] { (project.Master.Path, project.Master.Kind) }.Concat(project.Renditions.Select(rendition => (rendition.Path, rendition.Kind))))
        {
            var source = Path.GetFullPath(sourcePath);
            // A file input is checked only if its path is in fact an existing directory.
            if (kind != InputKind.Directory && !Directory.Exists(source)) continue;
            var relative = Path.GetRelativePath(source, output);
            // Example: source /a/pkg with output /a/pkg/out gives "out", which throws; output
            // /a/other gives "../other", which is allowed. The same path gives "." and throws; on
            // another drive GetRelativePath returns a rooted path, which is allowed.
            if (relative is "." || (!relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) && relative != ".." && !Path.IsPathRooted(relative)))
                throw new InvalidDataException("Output directory must be outside source package directories: " + source);
        }
    }
}
