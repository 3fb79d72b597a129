/*
 * Runs a watch-folder loop from a desktop window. It reads the intake and output folders, file
 * patterns, settle time, poll time and job count from the controls, then loads the saved watch
 * state from the output folder. Each pass goes to WatchIntakeProcessor with a callback that loads
 * a manifest's project, runs an environment preflight and writes the scan reports. After each pass
 * the history grid is rebuilt from the state entries, and the loop either stops or waits for the
 * poll interval. A single CancellationTokenSource marks a running watch and is shared by run,
 * cancel, close and dispose; a generation counter makes progress updates from an older pass, or
 * from after a cancellation, drop themselves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public partial class WatchFolderWindow : Window, IDisposable
{
    /// <summary>
    /// Grid row that keeps its source Entry next to the display strings, so delete can validate and
    /// remove that entry from the state.
    /// </summary>
    private sealed record WatchHistoryRow(
        WatchStateEntry Entry,
        string Manifest,
        string Outcome,
        string Processed,
        string Hash,
        string Output,
        string? Error);

    private readonly string ffprobePath;
    private readonly string ffmpegPath;
    private readonly ObservableCollection<WatchHistoryRow> history = new();
    private readonly ReportBranding branding;
    private readonly IRuntimeLog runtimeLog;
    /// <summary>
    /// Non-null exactly while a run is active; RunAsync, Cancel_Click and OnClosing use it as the
    /// busy flag.
    /// </summary>
    private CancellationTokenSource? watchCancellation;
    /// <summary>
    /// Null until a run or a load fills it. Run, load, delete and RefreshHistory all share this one
    /// document.
    /// </summary>
    private WatchStateDocument? state;
    /// <summary>
    /// The scan session allowed to update the status text. A scan's Progress ignores reports once
    /// another session has replaced it or it has been cleared.
    /// </summary>
    private ScanProgressState? activeWatchScanProgress;
    /// <summary>
    /// Each progress closure captures this value when its pass starts and drops reports once it has
    /// changed. For example, a pass captures 3, Cancel raises it to 4, and a report still queued
    /// from that pass sees 3 != 4 and returns.
    /// </summary>
    private long watchProgressGeneration;

    public WatchFolderWindow(string ffprobePath, string ffmpegPath, ReportBranding? branding = null, string? suggestedBaseDirectory = null, IRuntimeLog? runtimeLog = null)
    {
        this.runtimeLog = runtimeLog ?? App.RuntimeLogger;
        InitializeComponent();
        this.ffprobePath = ffprobePath;
        this.ffmpegPath = ffmpegPath;
        this.branding = branding ?? new ReportBranding(null, null);
        HistoryGrid.ItemsSource = history;
        // With a blank suggestion the current directory is used; a suggestion of C:\jobs gives
        // C:\jobs\intake and C:\jobs\watch-results.
        string baseDirectory = string.IsNullOrWhiteSpace(suggestedBaseDirectory) ? Environment.CurrentDirectory : Path.GetFullPath(suggestedBaseDirectory);
        IntakeBox.Text = Path.Combine(baseDirectory, "intake");
        OutputBox.Text = Path.Combine(baseDirectory, "watch-results");
    }

    private async void Start_Click(object sender, RoutedEventArgs e) => await RunAsync(true).ConfigureAwait(true);

    private async void RunOnce_Click(object sender, RoutedEventArgs e) => await RunAsync(false).ConfigureAwait(true);

    /// <summary>
    /// Runs one pass when continuous is false; otherwise it repeats passes until the token is
    /// cancelled or a handled error ends the loop.
    /// </summary>
    private async Task RunAsync(bool continuous)
    {
        using (RuntimeLog.Bind(runtimeLog))
        {
            // A second click while a run is active does nothing.
            if (watchCancellation is not null)
            {
                return;
            }

            // Ended with "completed", "quality_findings", "failed" or "cancelled" on the exit
            // paths below.
            using var logOperation = RuntimeLog.Begin("desktop", "watch", IntakeBox.Text.Trim(), OutputBox.Text.Trim());
            // Invalidates any reports still queued from a previous run.
            watchProgressGeneration++;
            bool wasCancelled = false;
            try
        {
            // The source is set and the controls locked before the first await, so a second click
            // while the state loads returns at the check above.
            watchCancellation = new CancellationTokenSource();
            SetRunning(true);
            string intake = Path.GetFullPath(IntakeBox.Text.Trim());
            string output = Path.GetFullPath(OutputBox.Text.Trim());
            IReadOnlyList<string> patterns = Patterns();
            // Settle may be 0, but poll is at least 1, so the wait between passes is never zero;
            // out-of-range text throws ArgumentException, which the catch below shows.
            int settleSeconds = Integer(SettleBox.Text, "Settle seconds", 0, 3600);
            int pollSeconds = Integer(PollBox.Text, "Poll seconds", 1, 3600);
            // The selected item's content text is parsed as the job count and later passed as
            // maxConcurrency.
            int jobs = int.Parse(((System.Windows.Controls.ContentControl)JobsBox.SelectedItem).Content!.ToString()!, CultureInfo.InvariantCulture);
            WatchIntakeProcessor.ValidateConfiguration(intake, output, patterns);
            Directory.CreateDirectory(output);
            // Replaces any state loaded earlier with the one saved in the chosen output folder.
            state = await WatchStateSerializer.LoadAsync(output).ConfigureAwait(true);
            RefreshHistory();
            WatchProgress.IsIndeterminate = true;
            while (true)
            {
                CancellationToken token = watchCancellation.Token;
                // Captured for this pass only; because the counter is bumped after each pass, the
                // next pass captures a new value.
                long generation = watchProgressGeneration;
                var progress = new Progress<WatchIntakeEvent>(value =>
                {
                    // A null Outcome means the manifest has only started; otherwise the outcome
                    // and its message are shown.
                    if (generation != watchProgressGeneration || watchCancellation is null || watchCancellation.IsCancellationRequested) return;
                    WatchStatus.Text = value.Outcome is null
                        ? "Processing " + value.ManifestPath
                        : $"{value.Outcome}: {value.ManifestPath}. {value.Message}";
                });
                WatchCycleSummary cycle = await WatchIntakeProcessor.ProcessOnceAsync(
                    intake,
                    output,
                    patterns,
                    TimeSpan.FromSeconds(settleSeconds),
                    state,
                    async (snapshot, reportOutput, scanToken) =>
                    {
                        // A new session for each scan; storing it here silences the Progress
                        // objects of earlier scans.
                        var scanSession = new ScanProgressState();
                        activeWatchScanProgress = scanSession;
                        // The processor calls this on a pool thread, so the Progress is made on the
                        // UI thread: it then posts its updates to the dispatcher, which owns the controls.
                        var scanProgress = Dispatcher.Invoke(() => new Progress<ScanProgress>(value =>
                        {
                            if (generation != watchProgressGeneration || watchCancellation is null || watchCancellation.IsCancellationRequested ||
                                !ReferenceEquals(activeWatchScanProgress, scanSession) || !scanSession.TryApply(value)) return;
                            WatchStatus.Text = value.Stage == ScanProgressStage.Completed
                                ? "Reports published; saving watch history..."
                                : value.DisplayText;
                        }));
                        ((IProgress<ScanProgress>)scanProgress).Report(new ScanProgress(0, 0, "Loading and checking saved project."));
                        ProjectSpec project = await new ManifestSerializer().LoadProjectAsync(snapshot.Path, scanToken).ConfigureAwait(false);
                        // The project decides which tools the preflight must find, so a project
                        // that needs no ffmpeg is not blocked by its absence.
                        ProjectToolRequirements toolRequirements = ProjectToolRequirementResolver.Resolve(project);
                        DoctorResult preflight = await new EnvironmentDoctor().CheckAsync(
                            ffprobePath,
                            ffmpegPath,
                            AppContext.BaseDirectory,
                            requireFfprobe: toolRequirements.RequireFfprobe,
                            requireFfmpeg: toolRequirements.RequireFfmpeg,
                            requireVoiceActivity: toolRequirements.RequireVoiceActivity,
                            cancellationToken: scanToken).ConfigureAwait(false);
                        // Only Fail checks block the scan; every other status lets it continue.
                        List<DoctorCheck> blocking = preflight.Checks.Where(check => check.Status == DoctorCheckStatus.Fail).ToList();
                        if (blocking.Count > 0)
                        {
                            throw new InvalidDataException("Preflight blocked: " + string.Join("; ", blocking.Select(check => check.Component + ": " + check.Message)));
                        }

                        // The plugin is loaded only when the project enables voice activity; it
                        // may still be null, and it is disposed after the scan, even when the scan
                        // throws.
                        VoiceActivityPlugin? voicePlugin = project.Expectations.VoiceActivity.Enabled ? VoiceActivityPlugin.TryLoadBundled(AppContext.BaseDirectory) : null;
                        try
                        {
                        ScanReportResult result = await ScanReportRunner.RunAsync(
                            ScanPipeline.CreateDefault(reportOutput, ffprobePath, ffmpegPath, voicePlugin?.Detector, maxConcurrency: jobs),
                            CompositeReportWriter.CreateDefault(branding),
                            project,
                            reportOutput,
                            scanProgress,
                            scanToken).ConfigureAwait(false);
                        // Tells the processor whether the report's summary status is Fail.
                        // Because of that the processor can count blocking findings separately
                        // from input errors.
                        return result.Summary.Status == FindingStatus.Fail;
                        }
                        finally { voicePlugin?.Dispose(); }
                    },
                    progress,
                    token).ConfigureAwait(true);
                // The dashboard is rewritten when something was processed or when its file is
                // missing, so the first pass creates it even if nothing changed.
                if (cycle.ProcessedCount > 0 || !File.Exists(Path.Combine(output, WatchStateHtmlWriter.FileName)))
                {
                    await WatchStateHtmlWriter.WriteAsync(state, output, branding, token).ConfigureAwait(true);
                }

                // Clearing the session and bumping the generation stops late scan reports from
                // overwriting the pass summary below.
                activeWatchScanProgress = null;
                watchProgressGeneration++;
                RefreshHistory();
                WatchStatus.Text = continuous
                    ? $"Watching: {cycle.ProcessedCount} processed this pass; {cycle.SkippedCount} unchanged or settling."
                    : $"Pass complete: {cycle.ProcessedCount} processed, {cycle.FindingsFailedCount} blocking, {cycle.InputErrorCount} input error(s), {cycle.SkippedCount} unchanged or settling.";
                if (!continuous)
                {
                    // Input errors take priority over findings: 1 input error and 2 blocking gives
                    // "failed".
                    logOperation.End(cycle.InputErrorCount > 0 ? "failed" : cycle.FindingsFailedCount > 0 ? "quality_findings" : "completed");
                    break;
                }

                // Cancelling during this wait throws OperationCanceledException and ends the loop
                // through the cancelled path.
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds), token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            logOperation.End("cancelled");
            wasCancelled = true;
            WatchStatus.Text = "Cancellation cleanup: waiting for logging to finish...";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            logOperation.End("failed", exception);
            watchProgressGeneration++;
            activeWatchScanProgress = null;
            ShowError("Watch failed: " + exception.Message);
        }
        finally
        {
            // Logging is flushed before the final text, so "cleanup finished" appears only after
            // the flush.
            await RuntimeLog.FlushAsync().ConfigureAwait(true);
            watchProgressGeneration++;
            activeWatchScanProgress = null;
            if (wasCancelled)
            {
                WatchStatus.Text = "Watch cancelled. Cancellation cleanup finished.";
            }
            WatchProgress.IsIndeterminate = false;
            // Disposing and clearing the source re-arms the busy check, so a new run can start.
            watchCancellation?.Dispose();
            watchCancellation = null;
            SetRunning(false);
        }
        }
    }

    /// <summary>
    /// Disables itself so cancel is not repeated and bumps the generation so queued updates cannot
    /// overwrite the cleanup message. The controls come back when RunAsync's finally runs.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (watchCancellation is null) return;
        CancelButton.IsEnabled = false;
        watchProgressGeneration++;
        WatchStatus.Text = "Cancellation cleanup: waiting for media work and report rollback...";
        watchCancellation?.Cancel();
    }

    private async void LoadState_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Open RenditionProof watch state", Filter = "RenditionProof watch state (renditionproof-watch-state.json)|renditionproof-watch-state.json|JSON files (*.json)|*.json", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Only the folder of the chosen file is passed to the loader, so the state is read
            // from that folder, not from the file itself.
            string output = Path.GetDirectoryName(Path.GetFullPath(dialog.FileName)) ?? Environment.CurrentDirectory;
            state = await WatchStateSerializer.LoadAsync(output).ConfigureAwait(true);
            // The output box changes only after the load succeeds.
            OutputBox.Text = output;
            RefreshHistory();
            // 1 gives "entry"; 0 or 3 gives "entries".
            WatchStatus.Text = $"Loaded {state.Entries.Count} watch-state entr{(state.Entries.Count == 1 ? "y" : "ies")}.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            ShowError(exception.Message);
        }
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        var row = HistoryGrid.SelectedItem as WatchHistoryRow;
        if (row is null) { ShowError("Select a watch history row first."); return; }
        // The report is looked for inside the row's own output folder and opened through the shell
        // with its default application.
        string report = Path.Combine(row.Output, "renditionproof-report.html");
        if (!File.Exists(report)) { ShowError("The selected item does not have a completed HTML report."); return; }
        Process.Start(new ProcessStartInfo(report) { UseShellExecute = true });
    }

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        string dashboard;
        // Uses the current output box text rather than the loaded state; a malformed path is shown
        // as an error.
        try { dashboard = Path.Combine(Path.GetFullPath(OutputBox.Text.Trim()), WatchStateHtmlWriter.FileName); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { ShowError(exception.Message); return; }
        if (!File.Exists(dashboard)) { ShowError("Run or load a watch folder with a published HTML dashboard first."); return; }
        Process.Start(new ProcessStartInfo(dashboard) { UseShellExecute = true });
    }

    private async void DeleteOutput_Click(object sender, RoutedEventArgs e)
    {
        // Order matters: validate the target, confirm, recycle the folder, remove the entry, then
        // save the state and the dashboard.
        if (state is null || HistoryGrid.SelectedItem is not WatchHistoryRow row) { ShowError("Select a watch history row first."); return; }
        try
        {
            string outputRoot = Path.GetFullPath(OutputBox.Text.Trim());
        // WatchOutputRetention checks the row's folder against the output root and the state, and
        // returns the directory to recycle.
        string target = WatchOutputRetention.ValidateManagedOutputDirectory(outputRoot, state, row.Entry);
        // No is the default button, so pressing Enter keeps the output.
        if (MessageBox.Show(this, "Send this completed watch output to the Windows Recycle Bin?\n\n" + target + "\n\nThe intake manifest will not be modified.", "Recycle watch output", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        FileSystem.DeleteDirectory(target, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        state.Entries.Remove(row.Entry);
        try
        {
            await WatchStateSerializer.SaveAsync(state, outputRoot).ConfigureAwait(true);
            await WatchStateHtmlWriter.WriteAsync(state, outputRoot, branding).ConfigureAwait(true);
        }
        catch
        {
            // Putting the entry back means a failed save leaves the in-memory list unchanged; the
            // rethrow reaches the outer catch, which shows the message.
            state.Entries.Add(row.Entry);
            throw;
        }
        RefreshHistory();
        WatchStatus.Text = "Sent output to the Recycle Bin and removed its state entry: " + target;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException or OperationCanceledException)
        {
            ShowError(exception.Message);
        }
    }

    private void BrowseIntake_Click(object sender, RoutedEventArgs e) => BrowseFolder(IntakeBox, "Choose watch intake folder");
    private void BrowseOutput_Click(object sender, RoutedEventArgs e) => BrowseFolder(OutputBox, "Choose watch output folder");

    private void BrowseFolder(System.Windows.Controls.TextBox target, string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // The text box changes only when the dialog is confirmed.
        if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
    }

    private void RefreshHistory()
    {
        history.Clear();
        if (state is null) return;
        // Rows are rebuilt from scratch, newest first; the hash column shows the first 12
        // characters and the time is shown in local short format.
        foreach (WatchStateEntry entry in state.Entries.OrderByDescending(entry => entry.ProcessedAtUtc))
        {
            history.Add(new WatchHistoryRow(entry, entry.ManifestPath, entry.Outcome.ToString(), entry.ProcessedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), entry.ManifestSha256[..12], entry.OutputPath, entry.Error));
        }
    }

    private List<string> Patterns()
    {
        // Splits on ';', trims and drops empties, so "*.json; ;*.yml" gives two patterns.
        List<string> values = PatternsBox.Text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        // Blank input falls back to the three JSON and YAML patterns.
        return values.Count == 0 ? ["*.json", "*.yaml", "*.yml"] : values;
    }

    private static int Integer(string value, string label, int minimum, int maximum)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" all
        // fail, as does any value outside the range.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) || parsed < minimum || parsed > maximum)
        {
            throw new ArgumentException($"{label} must be between {minimum} and {maximum}.");
        }

        return parsed;
    }

    private void SetRunning(bool running)
    {
        // Settings and the start, once, load and delete buttons are locked while running; cancel
        // is enabled only during a run.
        IntakeBox.IsEnabled = OutputBox.IsEnabled = PatternsBox.IsEnabled = SettleBox.IsEnabled = PollBox.IsEnabled = JobsBox.IsEnabled = StartButton.IsEnabled = OnceButton.IsEnabled = LoadButton.IsEnabled = DeleteButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
    }

    private void ShowError(string message)
    {
        // The status line keeps the message after the dialog is dismissed.
        WatchStatus.Text = message;
        MessageBox.Show(this, message, "RenditionProof", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // While a watch runs, closing is refused and the watch is cancelled instead; the window
        // closes only on a later close request after the run ends.
        if (watchCancellation is not null)
        {
            CancelButton.IsEnabled = false;
            watchProgressGeneration++;
            watchCancellation.Cancel();
            WatchStatus.Text = "Cancellation cleanup: stopping watch before closing...";
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposal cancels and releases any remaining token source once the window is gone.
        Dispose();
        base.OnClosed(e);
    }

    public void Dispose()
    {
        // Bumping the generation first makes any queued progress update a no-op before the source
        // is cancelled and released.
        watchProgressGeneration++;
        watchCancellation?.Cancel();
        watchCancellation?.Dispose();
        watchCancellation = null;
        GC.SuppressFinalize(this);
    }
}
