/*
 * Queues saved project manifests in a WPF window, scans them in parallel and publishes a batch
 * summary JSON and HTML dashboard under one output root. The bound `projects` collection holds one
 * row per project. `StartBatch_Click` turns those rows into work items, each with its own output
 * folder. It runs them through `Parallel.ForEachAsync` under a shared cancellation source, gathers
 * results into per-index slots and then saves the totals. Workers report row changes through
 * `UpdateRow`, which marshals to the dispatcher and stops non-terminal updates once cancellation
 * is requested. A saved summary can also be reloaded, with output paths moved to the summary's
 * current folder.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public partial class BatchScanWindow : Window, IDisposable
{
    private readonly string ffprobePath;
    private readonly string ffmpegPath;
    private readonly ReportBranding branding;
    private readonly IRuntimeLog runtimeLog;
    /// <summary>
    /// Grid rows in queue order; a row's position sets its displayed `Number` and, during a run,
    /// its work item index.
    /// </summary>
    private readonly ObservableCollection<BatchProjectRow> projects = [];
    /// <summary>
    /// Non-null only while a batch runs; Start, Cancel and window closing all test it to tell
    /// whether a run is active.
    /// </summary>
    private CancellationTokenSource? batchCancellation;
    /// <summary>
    /// Set only once a summary has been published or loaded; it enables the summary button and
    /// decides the final progress bar value.
    /// </summary>
    private string? completedOutputRoot;

    public BatchScanWindow(
        string ffprobePath,
        string ffmpegPath,
        string? suggestedProjectPath,
        ReportBranding? branding = null,
        IRuntimeLog? runtimeLog = null)
    {
        this.runtimeLog = runtimeLog ?? App.RuntimeLogger;
        InitializeComponent();
        this.ffprobePath = ffprobePath;
        this.ffmpegPath = ffmpegPath;
        // A missing branding becomes a `ReportBranding` built from two nulls, so report writers
        // always receive an instance.
        this.branding = branding ?? new ReportBranding(null, null);
        QueueGrid.ItemsSource = projects;
        var baseDirectory = SuggestedBaseDirectory(suggestedProjectPath);
        // Default output root is `artifacts/batch-<local timestamp>` beside the suggested project,
        // or under the current directory when there is none. The timestamp is formatted with the
        // invariant culture.
        OutputRootBox.Text = Path.Combine(
            baseDirectory,
            "artifacts",
            "batch-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        // A suggested project is queued only when the file actually exists.
        if (!string.IsNullOrWhiteSpace(suggestedProjectPath)
            && File.Exists(suggestedProjectPath))
        {
            AddProject(suggestedProjectPath);
        }
    }

    private void AddProjects_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose RenditionProof project manifests",
            Filter = "RenditionProof projects (*.json;*.yaml;*.yml)|*.json;*.yaml;*.yml|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var path in dialog.FileNames)
        {
            AddProject(path);
        }
        // Keeps `Number` equal to each row's position after a multi-file add.
        RenumberRows();
        BatchStatusText.Text = $"Queued {projects.Count} project(s).";
    }

    private async void LoadSummary_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a RenditionProof batch summary",
            Filter = "RenditionProof batch summary (renditionproof-batch-summary.json)|renditionproof-batch-summary.json|JSON files (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var document = await BatchScanSummarySerializer
                .LoadAsync(dialog.FileName)
                .ConfigureAwait(true);
            // The folder holding the chosen summary becomes the new output root, so a moved batch
            // folder still resolves.
            var selectedRoot = Path.GetDirectoryName(Path.GetFullPath(dialog.FileName))
                ?? Environment.CurrentDirectory;

            // Loading a summary replaces the whole queue rather than merging into it.
            projects.Clear();
            for (var index = 0; index < document.Projects.Count; index++)
            {
                var project = document.Projects[index];
                var summary = project.Summary;
                // `Result` shows the stored error if one exists, otherwise the finding counts, or
                // stays null when the project has neither.
                projects.Add(new BatchProjectRow
                {
                    Number = index + 1,
                    ProjectPath = project.ProjectPath,
                    Name = Path.GetFileNameWithoutExtension(project.ProjectPath),
                    Status = project.Status.ToString(),
                    Progress = "Loaded summary",
                    Result = project.Error
                        ?? (summary is null
                            ? null
                            : $"{summary.FailCount} fail, {summary.WarningCount} warning, {summary.UnknownCount} unknown"),
                    OutputPath = RelocateOutputPath(
                        project.OutputPath,
                        document.OutputRoot,
                        selectedRoot)
                });
            }

            OutputRootBox.Text = selectedRoot;
            // Restores the saved job counts, adding a combo entry when the saved value is not
            // already offered.
            SelectJobCount(ProjectJobsBox, document.ProjectJobs);
            SelectJobCount(AssetJobsBox, document.AssetJobsPerProject);
            completedOutputRoot = selectedRoot;
            OpenSummaryButton.IsEnabled = true;
            // `Math.Max(1, ...)` keeps the maximum positive for an empty summary; setting `Value`
            // to the count shows a full bar.
            BatchProgressBar.Maximum = Math.Max(1, projects.Count);
            BatchProgressBar.Value = projects.Count;
            BatchStatusText.Text =
                $"Loaded batch from {document.CompletedAtUtc.ToLocalTime():g}: " +
                $"{document.Summary.CompletedCount} completed, " +
                $"{document.Summary.FindingsFailedCount} with blocking findings, " +
                $"{document.Summary.InputErrorCount} input error(s); engine {document.EngineVersion}.";
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or ArgumentException or NotSupportedException)
        {
            ShowError(ex.Message);
        }
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // `ToList()` snapshots the selection first, because removing rows changes `SelectedItems`
        // while it would be enumerated.
        foreach (var row in QueueGrid.SelectedItems.Cast<BatchProjectRow>().ToList())
        {
            projects.Remove(row);
        }
        RenumberRows();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        projects.Clear();
        BatchStatusText.Text = "Add one or more saved projects to begin.";
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose batch output root",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputRootBox.Text = dialog.FolderName;
        }
    }

    private async void StartBatch_Click(object sender, RoutedEventArgs e)
    {
        // Binds this window's runtime log for the whole handler, including the awaits of every
        // worker.
        using var logScope = RuntimeLog.Bind(runtimeLog);
        // Ignores a second start while a run is active.
        if (batchCancellation is not null)
        {
            return;
        }
        if (projects.Count == 0)
        {
            ShowError("Add at least one saved project manifest.");
            return;
        }

        string outputRoot;
        try
        {
            // An invalid output path is reported and aborts before any row or button state
            // changes.
            outputRoot = Path.GetFullPath(OutputRootBox.Text.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            ShowError(ex.Message);
            return;
        }
        var projectJobs = SelectedJobCount(ProjectJobsBox);
        var assetJobs = SelectedJobCount(AssetJobsBox);
        // Assigns each row its output folder and resets its status; the snapshot list fixes the
        // index each worker writes to.
        var workItems = CreateWorkItems(projects.ToList(), outputRoot);
        var startedAtUtc = DateTimeOffset.UtcNow;
        // One slot per work item, so results keep queue order whatever the completion order. Each
        // worker writes only its own slot, so no lock is taken.
        var resultSlots = new BatchScanProjectResult?[workItems.Count];

        batchCancellation = new CancellationTokenSource();
        SetRunning(true);
        completedOutputRoot = null;
        OpenSummaryButton.IsEnabled = false;
        BatchProgressBar.Minimum = 0;
        // One step beyond the project count is reserved: finished rows advance the bar, and it
        // only reaches `Maximum` once the summary is published.
        BatchProgressBar.Maximum = workItems.Count + 1;
        BatchProgressBar.Value = 0;
        BatchStatusText.Text = $"Running {workItems.Count} project(s)...";

        using var batchOperation = RuntimeLog.Begin("desktop", "batch", outputRoot);
        var wasCancelled = false;
        try
        {
            // Runs one project: preflight, scan, then record a result. Input errors become an
            // `InputError` row so the rest of the batch continues, while cancellation propagates.
            async ValueTask RunProjectAsync(
                BatchProjectWorkItem workItem,
                CancellationToken token)
            {
                using var projectOperation = RuntimeLog.Begin(
                    "desktop",
                    "scan",
                    workItem.Row.ProjectPath,
                    workItem.OutputPath);
                try
                {
                    UpdateRow(workItem.Row, "Preflight", "Loading project", null);
                    var project = await new ManifestSerializer()
                        .LoadProjectAsync(workItem.Row.ProjectPath, token)
                        .ConfigureAwait(false);
                    // Decides which external tools this particular project needs, so the doctor
                    // check enforces only those.
                    var requirements = ProjectToolRequirementResolver.Resolve(project);
                    var doctor = await new EnvironmentDoctor()
                        .CheckAsync(
                            ffprobePath,
                            ffmpegPath,
                            AppContext.BaseDirectory,
                            null,
                            null,
                            null,
                            requirements.RequireFfprobe,
                            requirements.RequireFfmpeg,
                            requirements.RequireVoiceActivity,
                            token)
                        .ConfigureAwait(false);
                    // Only `Fail` checks block a project; warnings from the doctor do not.
                    var blockers = doctor.Checks
                        .Where(check => check.Status == DoctorCheckStatus.Fail)
                        .ToList();
                    if (blockers.Count > 0)
                    {
                        projectOperation.End("blocked");
                        // This `InvalidDataException` is caught by the input-error handler below,
                        // so a blocked project ends as `InputError` with the blocker list as its
                        // message.
                        throw new InvalidDataException(
                            "Preflight blocked: " +
                            string.Join("; ", blockers.Select(check =>
                                $"{check.Component}: {check.Message}")));
                    }
                    // A cancellation requested during preflight stops the project here, before any
                    // scan output is written.
                    token.ThrowIfCancellationRequested();

                    UpdateRow(workItem.Row, "Running", "Starting scan", null);
                    // Per-project progress tracker; `TryApply` returning false drops an update it
                    // rejects.
                    var rowProgress = new ScanProgressState();
                    // `InlineProgress` calls back on the reporting thread instead of posting like
                    // `Progress<T>`. `Dispatcher.Invoke` then blocks the worker until the UI has
                    // applied the update.
                    IProgress<ScanProgress> progress = new InlineProgress<ScanProgress>(value =>
                        Dispatcher.Invoke(() =>
                        {
                            // Do not let asynchronous progress overwrite a
                            // terminal UI state. In particular, cancellation
                            // cleanup must remain visible until RuntimeLog has
                            // finished shutting down.
                            if (ScanProgressState.IsTerminal(value.Stage)
                                || (token.IsCancellationRequested
                                    && value.Stage != ScanProgressStage.Cancelled)
                                || !rowProgress.TryApply(value))
                            {
                                return;
                            }
                            UpdateRow(
                                workItem.Row,
                                ScanProgressState.Label(value.Stage),
                                value.DisplayText,
                                null);
                        }));
                    // The voice plugin is loaded only when the project enables voice activity, and
                    // disposed after the scan. When it cannot be loaded, a null detector is
                    // passed.
                    using var voice = project.Expectations.VoiceActivity.Enabled
                        ? VoiceActivityPlugin.TryLoadBundled(AppContext.BaseDirectory)
                        : null;
                    // `assetJobs` caps concurrency inside one project, so up to `projectJobs` ×
                    // `assetJobs` assets can be processed at once.
                    var result = await ScanReportRunner.RunAsync(
                            ScanPipeline.CreateDefault(
                                workItem.OutputPath,
                                ffprobePath,
                                ffmpegPath,
                                voice?.Detector,
                                maxConcurrency: assetJobs),
                            CompositeReportWriter.CreateDefault(branding),
                            project,
                            workItem.OutputPath,
                            progress,
                            token)
                        .ConfigureAwait(false);
                    // The log records `completed` only for a pass; warnings, unknowns and fails
                    // are all logged as `quality_findings`.
                    projectOperation.End(result.Summary.Status == FindingStatus.Pass
                        ? "completed"
                        : "quality_findings");
                    // Only an overall `Fail` counts as `FindingsFailed`; warnings or unknowns
                    // still leave the project `Completed`.
                    var status = result.Summary.Status == FindingStatus.Fail
                        ? BatchScanProjectStatus.FindingsFailed
                        : BatchScanProjectStatus.Completed;
                    resultSlots[workItem.Index] = new BatchScanProjectResult
                    {
                        ProjectPath = workItem.Row.ProjectPath,
                        OutputPath = workItem.OutputPath,
                        Status = status,
                        Summary = result.Summary
                    };
                    UpdateRow(
                        workItem.Row,
                        status.ToString(),
                        "Complete",
                        $"{result.Summary.FailCount} fail, {result.Summary.WarningCount} warning, {result.Summary.UnknownCount} unknown");
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or InvalidDataException
                        or ArgumentException)
                {
                    projectOperation.End("failed", ex);
                    resultSlots[workItem.Index] = new BatchScanProjectResult
                    {
                        ProjectPath = workItem.Row.ProjectPath,
                        OutputPath = workItem.OutputPath,
                        Status = BatchScanProjectStatus.InputError,
                        Error = ex.Message
                    };
                    UpdateRow(workItem.Row, "InputError", "Stopped", ex.Message);
                }
                catch (OperationCanceledException ex)
                {
                    projectOperation.End("cancelled", ex);
                    // Rethrown so `Parallel.ForEachAsync` stops scheduling work and the outer
                    // cancellation handler runs.
                    throw;
                }
                finally
                {
                    // Flushes the log on every exit path of the project, including cancellation.
                    await RuntimeLog.FlushAsync().ConfigureAwait(false);
                }
            }

            // Runs at most `projectJobs` projects at once. `ConfigureAwait(true)` returns to the
            // UI thread because the code after it updates controls directly.
            await Parallel.ForEachAsync(
                    workItems,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = projectJobs,
                        CancellationToken = batchCancellation.Token
                    },
                    RunProjectAsync)
                .ConfigureAwait(true);

            // Every slot must be filled. An empty one raises `InvalidOperationException`, which
            // the outer handler reports as a batch failure.
            var results = new List<BatchScanProjectResult>();
            foreach (var workResult in resultSlots)
            {
                results.Add(
                    workResult
                    ?? throw new InvalidOperationException("A desktop batch item completed without a result."));
            }
            var totals = CreateTotals(results);
            var batchSummary = new BatchScanSummaryDocument
            {
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = DateTimeOffset.UtcNow,
                OutputRoot = outputRoot,
                ProjectJobs = projectJobs,
                AssetJobsPerProject = assetJobs,
                Summary = totals,
                Projects = results
            };
            // An indeterminate bar covers the publishing step, which has no per-item progress.
            BatchProgressBar.IsIndeterminate = true;
            BatchStatusText.Text = "Publishing batch summary and dashboard...";
            // Both writes use the batch token, so a cancellation during publishing takes the
            // cancelled path and no dashboard is reported.
            await BatchScanSummarySerializer
                .SaveAsync(batchSummary, outputRoot, batchCancellation.Token)
                .ConfigureAwait(true);
            await BatchScanHtmlWriter
                .WriteAsync(batchSummary, outputRoot, branding, batchCancellation.Token)
                .ConfigureAwait(true);
            // Set only after both files are written; the final progress value and the summary
            // button depend on it.
            completedOutputRoot = outputRoot;
            // Input errors take precedence over findings. For example, one `InputError` among two
            // `FindingsFailed` results logs the batch as `failed`.
            batchOperation.End(totals.InputErrorCount > 0
                ? "failed"
                : totals.FindingsFailedCount > 0
                    ? "quality_findings"
                    : "completed");
            OpenSummaryButton.IsEnabled = true;
            BatchStatusText.Text =
                $"Batch complete: {totals.CompletedCount} completed, " +
                $"{totals.FindingsFailedCount} with blocking findings, " +
                $"{totals.InputErrorCount} input error(s).";
        }
        catch (OperationCanceledException)
        {
            batchOperation.End("cancelled");
            wasCancelled = true;
            // Temporary text; the `finally` block replaces it once the log flush has finished.
            BatchStatusText.Text =
                "Cancellation cleanup: waiting for logging to finish...";
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException
                or InvalidOperationException or ArgumentException)
        {
            batchOperation.End("failed", ex);
            ShowError($"Batch failed: {ex.Message}");
        }
        finally
        {
            // Flushes before rows are relabelled, so the cleanup labels stay visible until logging
            // has stopped.
            await RuntimeLog.FlushAsync().ConfigureAwait(true);

            if (wasCancelled)
            {
                // Rows that never reached a terminal status are marked `Cancelled`; finished rows
                // keep their results.
                foreach (var row in projects.Where(
                    row => row.Status is not ("Completed" or "FindingsFailed" or "InputError")))
                {
                    row.Status = "Cancelled";
                    row.Progress = "Cancellation cleanup finished";
                }
                BatchStatusText.Text = "Batch cancelled. Cleanup finished; a partial batch summary was not published.";
            }
            BatchProgressBar.IsIndeterminate = false;
            // A published batch fills the bar. Otherwise the bar counts finished rows, which stays
            // below `Maximum` by at least the reserved step.
            BatchProgressBar.Value = completedOutputRoot is null
                ? projects.Count(row => row.Status is "Completed" or "FindingsFailed" or "InputError")
                : BatchProgressBar.Maximum;
            // Clearing the source re-enables Start and lets the window close normally.
            batchCancellation.Dispose();
            batchCancellation = null;
            SetRunning(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (batchCancellation is null)
        {
            return;
        }
        // The cleanup labels set here are among the statuses `UpdateRow` still accepts after
        // cancellation, so workers cannot overwrite them.
        CancelButton.IsEnabled = false;
        foreach (var row in projects.Where(row =>
            row.Status is not ("Completed" or "FindingsFailed" or "InputError")))
        {
            row.Status = "Cancellation cleanup";
            row.Progress = "Waiting for running work and rollback to finish";
        }
        BatchStatusText.Text =
            "Cancellation cleanup: waiting for all batch work to stop...";
        batchCancellation?.Cancel();
    }

    private void OpenSelectedReport_Click(object sender, RoutedEventArgs e)
    {
        if (QueueGrid.SelectedItem is not BatchProjectRow row
            || string.IsNullOrWhiteSpace(row.OutputPath))
        {
            ShowError("Select a completed project first.");
            return;
        }
        var reportPath = Path.Combine(row.OutputPath, "renditionproof-report.html");
        if (!File.Exists(reportPath))
        {
            ShowError("The selected project does not have a completed HTML report.");
            return;
        }
        // Shell execution opens the report with the system's default handler for HTML files.
        Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
    }

    private void OpenSummaryFolder_Click(object sender, RoutedEventArgs e)
    {
        // Opens the dashboard file when it exists, otherwise the output folder itself.
        if (completedOutputRoot is not null && Directory.Exists(completedOutputRoot))
        {
            var totalsPath = Path.Combine(
                completedOutputRoot,
                BatchScanHtmlWriter.FileName);
            Process.Start(new ProcessStartInfo(
                File.Exists(totalsPath) ? totalsPath : completedOutputRoot)
            {
                UseShellExecute = true
            });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // While a run is active, closing requests cancellation and refuses to close; the window
        // closes on a later attempt after the run ends.
        if (batchCancellation is not null)
        {
            Cancel_Click(this, new RoutedEventArgs());
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Cancels any running batch before releasing the source.
    /// </summary>
    public void Dispose()
    {
        batchCancellation?.Cancel();
        batchCancellation?.Dispose();
        batchCancellation = null;
        GC.SuppressFinalize(this);
    }

    private void AddProject(string path)
    {
        // Duplicates are detected on the full path, ignoring case. For example, `a.json` relative
        // to the current directory and the same path spelled in capitals count as one project.
        var fullPath = Path.GetFullPath(path);
        if (projects.Any(project => string.Equals(
            project.ProjectPath,
            fullPath,
            StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        projects.Add(new BatchProjectRow
        {
            Number = projects.Count + 1,
            ProjectPath = fullPath,
            Name = Path.GetFileNameWithoutExtension(fullPath),
            Status = "Queued",
            Progress = "Waiting"
        });
    }

    /// <summary>
    /// Builds one work item per row with a unique output folder. For example, `My Show.json` and
    /// `my_show.yaml` both slug to `my-show`, so the second gets `my-show-2`. It also resets each
    /// row's status, progress and result for the new run.
    /// </summary>
    private static List<BatchProjectWorkItem> CreateWorkItems(
        IReadOnlyList<BatchProjectRow> rows,
        string outputRoot)
    {
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var workItems = new List<BatchProjectWorkItem>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var baseId = Slug(Path.GetFileNameWithoutExtension(row.ProjectPath));
            var uniqueId = UniqueId(baseId, usedIds);
            var outputPath = Path.Combine(outputRoot, uniqueId);
            row.OutputPath = outputPath;
            row.Status = "Queued";
            row.Progress = "Waiting";
            row.Result = null;
            workItems.Add(new BatchProjectWorkItem(index, row, outputPath));
        }
        return workItems;
    }

    /// <summary>
    /// Results without a summary, such as input errors, add zero to the asset and finding sums.
    /// </summary>
    private static BatchScanTotals CreateTotals(List<BatchScanProjectResult> results) =>
        new()
        {
            ProjectCount = results.Count,
            CompletedCount = results.Count(
                result => result.Status == BatchScanProjectStatus.Completed),
            FindingsFailedCount = results.Count(
                result => result.Status == BatchScanProjectStatus.FindingsFailed),
            InputErrorCount = results.Count(
                result => result.Status == BatchScanProjectStatus.InputError),
            AssetCount = results.Sum(result => result.Summary?.AssetCount ?? 0),
            FailCount = results.Sum(result => result.Summary?.FailCount ?? 0),
            WarningCount = results.Sum(result => result.Summary?.WarningCount ?? 0),
            UnknownCount = results.Sum(result => result.Summary?.UnknownCount ?? 0)
        };

    /// <summary>
    /// Callable from any thread; it applies directly on the UI thread and otherwise blocks on
    /// `Dispatcher.Invoke`.
    /// </summary>
    private void UpdateRow(
        BatchProjectRow row,
        string status,
        string progress,
        string? result)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyRow();
        }
        else
        {
            Dispatcher.Invoke(ApplyRow);
        }
        return;

        void ApplyRow()
        {
            // A worker may report progress immediately after cancellation and
            // before its finally block finishes runtime-log cleanup. Preserve
            // the cleanup state until Parallel.ForEachAsync has completed.
            if (batchCancellation?.IsCancellationRequested == true
                && status is not ("Completed" or "FindingsFailed" or "InputError"
                    or "Cancelled" or "Cancellation cleanup"))
            {
                return;
            }
            row.Status = status;
            row.Progress = progress;
            if (result is not null)
            {
                row.Result = result;
            }
            // Progress counts rows in a terminal status, so it works whatever order the projects
            // finish in.
            BatchProgressBar.Value = projects.Count(project =>
                project.Status is "Completed" or "FindingsFailed" or "InputError");
        }
    }

    private void RenumberRows()
    {
        for (var index = 0; index < projects.Count; index++)
        {
            projects[index].Number = index + 1;
        }
    }

    /// <summary>
    /// Locks every queue-editing control during a run, so the rows and settings cannot change under
    /// the workers.
    /// </summary>
    private void SetRunning(bool running)
    {
        AddButton.IsEnabled = !running;
        LoadSummaryButton.IsEnabled = !running;
        RemoveButton.IsEnabled = !running;
        ClearButton.IsEnabled = !running;
        BrowseOutputButton.IsEnabled = !running;
        OutputRootBox.IsEnabled = !running;
        ProjectJobsBox.IsEnabled = !running;
        AssetJobsBox.IsEnabled = !running;
        StartButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
    }

    /// <summary>
    /// Puts the message in the status line as well as a modal box, so it stays visible after the
    /// box closes.
    /// </summary>
    private void ShowError(string message)
    {
        BatchStatusText.Text = message;
        MessageBox.Show(
            this,
            message,
            "RenditionProof batch queue",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// `NumberStyles.None` rejects signs and whitespace in the tag; no selection or an unparsable
    /// tag falls back to 1.
    /// </summary>
    private static int SelectedJobCount(ComboBox box) =>
        box.SelectedItem is ComboBoxItem item
        && int.TryParse(item.Tag?.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : 1;

    /// <summary>
    /// A count that is not offered, such as 12 from a saved summary, is added as a new entry so it
    /// can still be selected.
    /// </summary>
    private static void SelectJobCount(ComboBox box, int count)
    {
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(candidate =>
            string.Equals(
                candidate.Tag?.ToString(),
                count.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal));
        if (item is null)
        {
            item = new ComboBoxItem
            {
                Content = count.ToString(CultureInfo.InvariantCulture),
                Tag = count.ToString(CultureInfo.InvariantCulture)
            };
            box.Items.Add(item);
        }
        box.SelectedItem = item;
    }

    /// <summary>
    /// Example: recorded root `D:\runs\b1`, output `D:\runs\b1\show`, actual root `E:\copy\b1`
    /// gives relative path `show`, so the result is `E:\copy\b1\show`. Outputs outside the old root
    /// (`..` prefixes) or on another drive (rooted result) are returned unchanged.
    /// </summary>
    private static string RelocateOutputPath(
        string outputPath,
        string originalRoot,
        string actualRoot)
    {
        if (Directory.Exists(outputPath))
        {
            return outputPath;
        }
        try
        {
            var relativePath = Path.GetRelativePath(
                Path.GetFullPath(originalRoot),
                Path.GetFullPath(outputPath));
            if (!Path.IsPathRooted(relativePath)
                && !string.Equals(relativePath, "..", StringComparison.Ordinal)
                && !relativePath.StartsWith(
                    $"..{Path.DirectorySeparatorChar}",
                    StringComparison.Ordinal))
            {
                return Path.GetFullPath(Path.Combine(actualRoot, relativePath));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return outputPath;
        }
        return outputPath;
    }

    /// <summary>
    /// Falls back to the current directory for a missing or invalid path.
    /// </summary>
    private static string SuggestedBaseDirectory(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return Environment.CurrentDirectory;
        }
        try
        {
            return Path.GetDirectoryName(Path.GetFullPath(projectPath))
                ?? Environment.CurrentDirectory;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Environment.CurrentDirectory;
        }
    }

    /// <summary>
    /// Example: `  Final Cut!! ` becomes `final cut!!`, then `final-cut--`, then `final-cut-` after
    /// collapsing, then `final-cut` after trimming. A name with no letters or digits becomes
    /// `project`.
    /// </summary>
    private static string Slug(string value)
    {
        var slug = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray());
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }
        return string.IsNullOrWhiteSpace(slug.Trim('-')) ? "project" : slug.Trim('-');
    }

    /// <summary>
    /// `HashSet.Add` returns false for a taken id, so suffixes are tried from `-2` upward until one
    /// is free.
    /// </summary>
    private static string UniqueId(string baseId, HashSet<string> ids)
    {
        var candidate = baseId;
        var suffix = 2;
        while (!ids.Add(candidate))
        {
            candidate = $"{baseId}-{suffix++}";
        }
        return candidate;
    }

    /// <summary>
    /// `Index` selects the worker's slot in the result array; `OutputPath` is the folder assigned
    /// by `CreateWorkItems`.
    /// </summary>
    private sealed record BatchProjectWorkItem(
        int Index,
        BatchProjectRow Row,
        string OutputPath);

    private sealed class InlineProgress<T>(Action<T> callback) : IProgress<T>
    {
        public void Report(T value) => callback(value);
    }

    /// <summary>
    /// Mutable grid row; each setter raises `PropertyChanged` so the bound grid updates.
    /// </summary>
    private sealed class BatchProjectRow : INotifyPropertyChanged
    {
        private int number;
        private string status = string.Empty;
        private string progress = string.Empty;
        private string? result;
        private string? outputPath;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Number
        {
            get => number;
            set => SetField(ref number, value);
        }
        /// <summary>
        /// `Name` and `ProjectPath` are fixed when the row is created; only the status fields
        /// change later.
        /// </summary>
        public required string Name { get; init; }
        public required string ProjectPath { get; init; }
        public string Status
        {
            get => status;
            set => SetField(ref status, value);
        }
        public string Progress
        {
            get => progress;
            set => SetField(ref progress, value);
        }
        public string? Result
        {
            get => result;
            set => SetField(ref result, value);
        }
        public string? OutputPath
        {
            get => outputPath;
            set => SetField(ref outputPath, value);
        }

        /// <summary>
        /// Skips both the assignment and the notification when the value is unchanged.
        /// </summary>
        private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
