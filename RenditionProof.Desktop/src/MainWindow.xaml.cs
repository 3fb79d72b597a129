/*
 * A WPF window that edits one project in a form, saves and opens it as a manifest, keeps an
 * autosaved draft, and runs a preflight and scan whose findings it lists for review. Every edit
 * goes through MarkChanged, which sets hasUnsavedChanges and restarts draftTimer; the timer tick
 * writes CreateDraft to the draft store. ShowProject and ShowDraft fill the form with populating
 * set, so loading never counts as an edit. ReadProject builds the ProjectSpec that saving and
 * scanning both validate first. scanCancellation is non-null only while Scan_Click runs and serves
 * as the running flag for cancelling, closing and re-entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

/// <summary>
/// Edits one project, scans it and shows the last scan's findings. The tools are the FFprobe and
/// FFmpeg commands of Environment setup ("ffprobe" and "ffmpeg" on PATH when blank); report
/// branding comes from the studio and accent boxes.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Description and pattern come in pairs separated by '|'; the first pair matches JSON and YAML
    /// manifests together, and the Open and Save dialogs share this filter.
    /// </summary>
    private const string ProjectFilter = "RenditionProof projects (*.json;*.yaml;*.yml)|*.json;*.yaml;*.yml|All files (*.*)|*.*";

    /// <summary>
    /// Each async handler binds this log for its own duration, so log calls made during that
    /// handler's awaits reach it.
    /// </summary>
    private readonly IRuntimeLog runtimeLog;
    /// <summary>
    /// One options object shared by every scan: ToolCommand_Changed rewrites both paths as the
    /// command boxes change, and Scan_Click sets OutputDirectory just before each run.
    /// </summary>
    private readonly ScanOptions tools = new() { FfprobePath = "ffprobe", FfmpegPath = "ffmpeg" };
    private readonly ManifestSerializer manifestSerializer = new();
    private readonly UserPreferencesStore preferencesStore = new();
    private readonly IProjectDraftStore draftStore = new JsonProjectDraftStore();
    /// <summary>
    /// The grid's items source. Adding, removing or clearing rows raises CollectionChanged and so
    /// MarkChanged, but editing a cell inside a row does not, which is why CellEditEnding is
    /// handled too.
    /// </summary>
    private readonly ObservableCollection<RenditionSpec> renditions = [];
    /// <summary>
    /// Used as a one-shot timer: MarkChanged restarts it, and the tick stops it before doing
    /// anything else.
    /// </summary>
    private readonly DispatcherTimer draftTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The same instance is reused throughout: CurrentPreferences writes the boxes into it, and
    /// RememberRecentProjectAsync adds the recent path before saving it.
    /// </summary>
    private UserPreferences preferences = new();
    /// <summary>
    /// The project's scan settings, which have no fields in the form. The settings dialog, a loaded
    /// project or a recovered draft replaces this value, and it is passed by reference into both
    /// ReadProject and CreateDraft.
    /// </summary>
    private ProjectExpectations expectations = new();
    /// <summary>
    /// Null until the project has been opened or saved once; while it is null, Save behaves like
    /// Save as and the draft has no source path.
    /// </summary>
    private string? projectPath;
    private bool hasUnsavedChanges;
    /// <summary>
    /// Set while the form is filled from a project or draft, so filling it does not count as an
    /// edit.
    /// </summary>
    private bool populating;
    /// <summary>
    /// Set by SaveAndClose after a successful save, so the Close it then calls passes OnClosing
    /// without asking again.
    /// </summary>
    private bool closeConfirmed;
    /// <summary>
    /// Set when the recovery prompt was answered Later: this session then neither autosaves over
    /// nor clears the draft, so it is offered again at the next start.
    /// </summary>
    private bool draftKeptForLater;
    /// <summary>
    /// Created before the scan's first await and disposed and reset to null in its finally block.
    /// </summary>
    private CancellationTokenSource? scanCancellation;
    /// <summary>
    /// The running scan's progress session. Progress&lt;T&gt; posts its updates, so one can arrive
    /// after the run ended; it is dropped once this no longer holds its session.
    /// </summary>
    private ScanProgressState? activeScanProgress;
    /// <summary>
    /// The result shown in the findings grid; the review panel looks up a selected finding's
    /// related asset paths in its assets.
    /// </summary>
    private ScanResult? lastResult;
    /// <summary>
    /// Set only when a scan completes. OpenReport falls back to it, and saving passes its JSON
    /// report path so the project is not written over it.
    /// </summary>
    private string? lastOutputDirectory;

    public MainWindow()
    {
        // App.OnStartup creates the log before StartupUri opens this window; Bind treats null as
        // no log.
        runtimeLog = App.RuntimeLogger!;
        InitializeComponent();
        // Both the master combo box and the rendition Kind column offer every InputKind value.
        MasterKindBox.ItemsSource = Enum.GetValues<InputKind>();
        RenditionKindColumn.ItemsSource = Enum.GetValues<InputKind>();
        RenditionGrid.ItemsSource = renditions;
        // ShowProject clears and refills this collection with populating set, so those changes are
        // ignored here.
        renditions.CollectionChanged += (_, _) => MarkChanged();
        draftTimer.Tick += DraftTimer_Tick;
        // The window starts with an empty project, no path and nothing unsaved.
        ShowProject(new ProjectSpec(), null);
    }

    /// <summary>
    /// Shows a warning from the runtime log (App.xaml.cs calls this on the UI thread).
    /// </summary>
    public void ShowLogWarning(string message) => StatusText.Text = "Runtime log: " + message;

    /// <summary>
    /// Loads the preferences, reopens the recent project if it still exists, then offers a found
    /// draft for recovery.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The binding is disposed when the method returns, which is after all of its awaits.
        using var _ = RuntimeLog.Bind(runtimeLog);
        var loaded = await preferencesStore.LoadAsync().ConfigureAwait(true);
        preferences = loaded.Preferences;
        StudioNameBox.Text = preferences.StudioName ?? string.Empty;
        AccentColorBox.Text = preferences.ReportAccentColor ?? string.Empty;
        FfprobeCommandBox.Text = preferences.FfprobeCommand ?? string.Empty;
        FfmpegCommandBox.Text = preferences.FfmpegCommand ?? string.Empty;
        // A recent path whose file no longer exists is skipped without a message.
        if (!string.IsNullOrWhiteSpace(preferences.RecentProjectPath) && File.Exists(preferences.RecentProjectPath))
        {
            // Opening also saves the preferences again with this path as the recent project.
            await OpenProjectAsync(preferences.RecentProjectPath).ConfigureAwait(true);
        }
        // Set after opening, so a preferences warning replaces the "Opened" status.
        if (loaded.Warning is not null)
        {
            StatusText.Text = "Preferences: " + loaded.Warning;
        }

        // The draft check runs after the recent project is reopened, so recovering a draft
        // replaces that project in the form.
        var draft = await draftStore.LoadAsync().ConfigureAwait(true);
        if (draft.Warning is not null)
        {
            StatusText.Text = "Draft: " + draft.Warning;
        }
        if (draft.Document is null)
        {
            return;
        }
        var answer = MessageBox.Show(
            this,
            $"An unsaved draft of \"{draft.Document.Name}\" from {draft.Document.SavedAtUtc.ToLocalTime():g} was found.\n\n" +
            "Yes recovers it, No discards it, Cancel keeps it for later.",
            "Recover project draft",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        // Any result other than Yes or No, such as Cancel, counts as Later.
        var choice = answer switch
        {
            MessageBoxResult.Yes => ProjectDraftRecoveryChoice.Recover,
            MessageBoxResult.No => ProjectDraftRecoveryChoice.Discard,
            _ => ProjectDraftRecoveryChoice.Later
        };
        if (choice == ProjectDraftRecoveryChoice.Recover)
        {
            // ShowDraft marks the form unsaved without starting the timer, so the stored draft is
            // not rewritten until the next edit.
            ShowDraft(draft.Document);
            StatusText.Text = "Recovered the project draft. Save the project to keep it.";
        }
        else if (choice == ProjectDraftRecoveryChoice.Discard)
        {
            // draftKeptForLater is still false here, so ClearDraftAsync really deletes the draft.
            await ClearDraftAsync().ConfigureAwait(true);
        }
        else
        {
            // For the rest of the session, this flag stops DraftTimer_Tick from writing and
            // ClearDraftAsync from deleting.
            draftKeptForLater = true;
        }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // A Cancel answer, or a save that fails or is cancelled, keeps the current form.
        if (!await ConfirmUnsavedChangesAsync().ConfigureAwait(true)) return;
        ShowProject(new ProjectSpec(), null);
        StatusText.Text = "New project.";
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmUnsavedChangesAsync().ConfigureAwait(true)) return;
        // CheckFileExists makes the dialog itself reject a name that does not exist.
        var dialog = new OpenFileDialog { Title = "Open a RenditionProof project", Filter = ProjectFilter, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // OpenProjectAsync reports its own errors, so nothing is checked here.
        await OpenProjectAsync(dialog.FileName).ConfigureAwait(true);
    }

    /// <summary>
    /// Even with false, SaveProjectAsync asks for a file when the project was never saved.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveProjectAsync(false).ConfigureAwait(true);

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveProjectAsync(true).ConfigureAwait(true);

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the current expectations, and only an OK result replaces them.
        var window = new ScanSettingsWindow(expectations, App.RuntimeLogger) { Owner = this };
        if (window.ShowDialog() != true) return;
        expectations = window.Result;
        // New scan settings count as an edit, so they reach the draft and need saving.
        MarkChanged();
        StatusText.Text = "Scan settings applied.";
    }

    /// <summary>
    /// Runs the same preflight as a batch project (a Fail check blocks), then the scan and its
    /// reports into the output folder.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        using var logScope = RuntimeLog.Bind(runtimeLog);
        // The handler is async void, so a second click can arrive while a scan is awaiting.
        if (scanCancellation is not null) return;
        // A scan writes reports, so it cannot start without an output folder.
        if (string.IsNullOrWhiteSpace(OutputFolderBox.Text))
        {
            ShowError("Choose an output folder for the reports.");
            return;
        }
        string outputDirectory;
        try
        {
            // A relative folder is resolved against the process's current directory; characters
            // that are not valid in a path throw and are shown as an error.
            outputDirectory = Path.GetFullPath(OutputFolderBox.Text.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            ShowError(ex.Message);
            return;
        }
        // ReadProject commits any cell still being edited, so the scan uses the value that was
        // typed.
        var project = ReadProject();
        if (ShowProjectErrors(project, "scanned")) return;
        tools.OutputDirectory = outputDirectory;

        // Assigned before the first await, so a second click fails the check above until the
        // finally block resets it.
        scanCancellation = new CancellationTokenSource();
        var token = scanCancellation.Token;
        // New, Open, Settings and Scan are disabled during the scan; Save and the other buttons
        // stay enabled.
        SetRunning(true);
        ShowResult(null);
        // Each run gets its own session. The reference check drops updates posted by an earlier
        // run, and TryApply decides whether an update is taken for this run.
        var session = new ScanProgressState();
        activeScanProgress = session;
        ScanProgressBar.Value = 0;
        var progress = new Progress<ScanProgress>(value =>
        {
            if (!ReferenceEquals(activeScanProgress, session) || !session.TryApply(value)) return;
            StatusText.Text = value.DisplayText;
            // Max(1, …) keeps the bar's range above zero when Total is 0.
            ScanProgressBar.Maximum = Math.Max(1, value.Total);
            // A terminal stage fills the bar whatever Completed says: for example, with Total 4
            // and Completed 3 at a terminal stage, the value becomes 4.
            ScanProgressBar.Value = ScanProgressState.IsTerminal(value.Stage) ? ScanProgressBar.Maximum : value.Completed;
        });
        StatusText.Text = "Preflight: checking the tools this project needs...";

        // A project that has not been saved is logged by its name.
        using var scanOperation = RuntimeLog.Begin("desktop", "scan", projectPath ?? project.Name, outputDirectory);
        VoiceActivityPlugin? voice = null;
        // Written only in the finally block, after the log flush, so it is the last status shown;
        // error paths leave it null and keep the error text instead.
        string? finalStatus = null;
        try
        {
            // The project decides which tools the preflight requires, so a scan that does not need
            // FFmpeg is not blocked by FFmpeg being missing.
            var requirements = ProjectToolRequirementResolver.Resolve(project);
            var doctor = await new EnvironmentDoctor().CheckAsync(
                tools.FfprobePath,
                tools.FfmpegPath,
                AppContext.BaseDirectory,
                requireFfprobe: requirements.RequireFfprobe,
                requireFfmpeg: requirements.RequireFfmpeg,
                requireVoiceActivity: requirements.RequireVoiceActivity,
                cancellationToken: token).ConfigureAwait(true);
            // Only Fail checks block the scan; warnings let it go on.
            var blockers = doctor.Checks.Where(check => check.Status == DoctorCheckStatus.Fail).ToList();
            if (blockers.Count > 0)
            {
                // Returning from inside the try still runs the finally block, which resets the
                // token source and re-enables the buttons.
                scanOperation.End("blocked");
                activeScanProgress = null;
                ShowError("Preflight blocked: " + string.Join("; ", blockers.Select(check => $"{check.Component}: {check.Message}")));
                return;
            }
            // A cancel that arrives during preflight stops the run here, before the plugin is
            // loaded.
            token.ThrowIfCancellationRequested();

            // The plugin is disposed in the finally block, after RunAsync has finished with its
            // detector.
            voice = project.Expectations.VoiceActivity.Enabled
                ? VoiceActivityPlugin.TryLoadBundled(AppContext.BaseDirectory)
                : null;
            // The pipeline is built from the current tool paths and the optional detector; reports
            // use the branding from the boxes as they are now.
            var report = await ScanReportRunner.RunAsync(
                ScanPipeline.CreateDefault(tools.OutputDirectory, tools.FfprobePath, tools.FfmpegPath, voice?.Detector),
                CompositeReportWriter.CreateDefault(Branding()),
                project,
                tools.OutputDirectory,
                progress,
                token).ConfigureAwait(true);
            // Cleared before showing the result, so progress updates still being posted cannot
            // overwrite the final state.
            activeScanProgress = null;
            lastOutputDirectory = outputDirectory;
            ShowResult(report.Result);
            // Only a Pass summary logs as completed; any other status logs as quality_findings.
            scanOperation.End(report.Summary.Status == FindingStatus.Pass ? "completed" : "quality_findings");
            ScanProgressBar.Value = ScanProgressBar.Maximum;
            // For example, "Scan Fail: 3 asset(s), 1 fail, 2 warning, 0 unknown. Reports in …".
            finalStatus = $"Scan {report.Summary.Status}: {report.Summary.AssetCount} asset(s), {report.Summary.FailCount} fail, " +
                $"{report.Summary.WarningCount} warning, {report.Summary.UnknownCount} unknown. Reports in {outputDirectory}";
        }
        catch (OperationCanceledException)
        {
            // Cancelling shows only a status line, with no error dialog.
            activeScanProgress = null;
            scanOperation.End("cancelled");
            finalStatus = "Scan cancelled.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Exceptions outside this filter are not caught here; the finally block still runs for
            // them.
            activeScanProgress = null;
            scanOperation.End("failed", ex);
            ShowError("Scan failed: " + ex.Message);
        }
        finally
        {
            // Disposed only after RunAsync has finished with the detector, including when the run
            // was cancelled or failed.
            voice?.Dispose();
            activeScanProgress = null;
            // The log is flushed before the final status, so the run's log entries are written by
            // the time the user sees the result.
            await RuntimeLog.FlushAsync().ConfigureAwait(true);
            if (finalStatus is not null) StatusText.Text = finalStatus;
            // Disposing and nulling the source clears the running flag for Scan_Click,
            // Cancel_Click and OnClosing.
            scanCancellation.Dispose();
            scanCancellation = null;
            SetRunning(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (scanCancellation is null) return;
        // Disabling the button stops repeated requests; Scan_Click's finally block sets the
        // buttons again through SetRunning.
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling: waiting for media work and report rollback...";
        // This only requests cancellation: the scan stops at its next token check, and Scan_Click
        // reports the outcome.
        scanCancellation.Cancel();
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        // The typed folder wins; a blank box falls back to the last scan's folder. When both are
        // missing, GetFullPath of an empty string throws and the user is asked to choose a folder.
        var folder = string.IsNullOrWhiteSpace(OutputFolderBox.Text) ? lastOutputDirectory : OutputFolderBox.Text.Trim();
        string report;
        try { report = Path.Combine(Path.GetFullPath(folder ?? string.Empty), "renditionproof-report.html"); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { ShowError("Choose the output folder of a scan first."); return; }
        if (!File.Exists(report)) { ShowError("The output folder has no HTML report yet. Run a scan first."); return; }
        // UseShellExecute opens the report in the program associated with .html.
        Process.Start(new ProcessStartInfo(report) { UseShellExecute = true });
    }

    private void FindingsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no finding selected, or no result to look up assets in, the review panel is
        // emptied.
        if (FindingsGrid.SelectedItem is not Finding finding || lastResult is null)
        {
            ReviewTitleText.Text = ReviewExplanationText.Text = ReviewNextStepText.Text = ReviewLimitationsText.Text = string.Empty;
            RelatedFilesList.ItemsSource = null;
            return;
        }
        var review = FindingReview.For(finding);
        ReviewTitleText.Text = review.Title;
        ReviewExplanationText.Text = review.Explanation;
        ReviewNextStepText.Text = "Next step: " + review.NextStep;
        ReviewLimitationsText.Text = "Limitations: " + review.Limitations;
        // Related files come from the assets of the scan whose findings are shown.
        RelatedFilesList.ItemsSource = FindingReview.RelatedAssetPaths(finding, lastResult.Assets);
    }

    private void Locate_Click(object sender, RoutedEventArgs e)
    {
        // When the items source is not a list of strings, an empty list is used, so no path can
        // match.
        var related = RelatedFilesList.ItemsSource as IReadOnlyList<string> ?? [];
        // CreateLocateStartInfo only opens a path from the related list that is a local file.
        var startInfo = FindingReview.CreateLocateStartInfo(RelatedFilesList.SelectedItem as string, related);
        // A null start info means the selection cannot be opened, so only a hint is shown.
        if (startInfo is null)
        {
            StatusText.Text = "Select a related file that exists on a local drive.";
            return;
        }
        Process.Start(startInfo);
    }

    /// <summary>
    /// A non-modal window that receives the tool paths and branding as they are at the moment it
    /// opens.
    /// </summary>
    private void Batch_Click(object sender, RoutedEventArgs e) =>
        new BatchScanWindow(tools.FfprobePath, tools.FfmpegPath, projectPath, Branding(), App.RuntimeLogger).Show();

    /// <summary>
    /// For a project that was never saved, Path.GetDirectoryName(null) passes null as the starting
    /// folder.
    /// </summary>
    private void Watch_Click(object sender, RoutedEventArgs e) =>
        new WatchFolderWindow(tools.FfprobePath, tools.FfmpegPath, Branding(), Path.GetDirectoryName(projectPath), App.RuntimeLogger).Show();

    private async void CheckSetup_Click(object sender, RoutedEventArgs e)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        StatusText.Text = "Checking setup...";
        // FFprobe and FFmpeg requirements keep the doctor's defaults; only voice activity follows
        // the current scan settings.
        var result = await new EnvironmentDoctor().CheckAsync(
            tools.FfprobePath,
            tools.FfmpegPath,
            AppContext.BaseDirectory,
            requireVoiceActivity: expectations.VoiceActivity.Enabled).ConfigureAwait(true);
        // Fail checks alone decide the count shown in the status line.
        StatusText.Text = result.IsReady ? "Setup is ready." : $"Setup has {result.Count(DoctorCheckStatus.Fail)} failing check(s).";
        MessageBox.Show(
            this,
            string.Join(Environment.NewLine, result.Checks.Select(check => $"{check.Status}  {check.Component}: {check.Message}")),
            "RenditionProof setup check",
            MessageBoxButton.OK,
            result.IsReady ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        var dialog = new SaveFileDialog
        {
            Title = "Export RenditionProof diagnostics",
            Filter = "Zip archives (*.zip)|*.zip",
            FileName = "renditionproof-diagnostics.zip"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            StatusText.Text = "Exporting diagnostics...";
            // The bundle receives the preferences as currently typed in the boxes, even if they
            // have not been saved.
            var result = await new DiagnosticBundleExporter().ExportAsync(new DiagnosticBundleOptions
            {
                OutputPath = dialog.FileName,
                FfprobeCommand = tools.FfprobePath,
                FfmpegCommand = tools.FfmpegPath,
                RequireVoiceActivity = expectations.VoiceActivity.Enabled,
                Preferences = CurrentPreferences()
            }).ConfigureAwait(true);
            StatusText.Text = "Diagnostics written to " + result.OutputPath;
            MessageBox.Show(this, "Diagnostics written to:\n" + result.OutputPath, "RenditionProof", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowError("Diagnostics export failed: " + ex.Message);
        }
    }

    private async void SavePreferences_Click(object sender, RoutedEventArgs e)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        // CurrentPreferences copies the boxes into the shared preferences before they are written.
        var result = await preferencesStore.SaveAsync(CurrentPreferences()).ConfigureAwait(true);
        if (result.Success) StatusText.Text = "Preferences saved.";
        else ShowError("Preferences were not saved: " + result.Error);
    }

    private void Form_Changed(object sender, RoutedEventArgs e) => MarkChanged();

    /// <summary>
    /// Tool commands are preferences, not part of the project, so changing them applies at once and
    /// does not mark the project changed; a blank box falls back to the command name on PATH.
    /// </summary>
    private void ToolCommand_Changed(object sender, TextChangedEventArgs e)
    {
        tools.FfprobePath = string.IsNullOrWhiteSpace(FfprobeCommandBox.Text) ? "ffprobe" : FfprobeCommandBox.Text.Trim();
        tools.FfmpegPath = string.IsNullOrWhiteSpace(FfmpegCommandBox.Text) ? "ffmpeg" : FfmpegCommandBox.Text.Trim();
    }

    /// <summary>
    /// Cell edits change an existing row rather than the collection, so they are marked here.
    /// </summary>
    private void RenditionGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) => MarkChanged();

    private async void DraftTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each burst of edits produce a single draft write.
        draftTimer.Stop();
        // After Later, the stored draft is never overwritten in this session.
        if (!hasUnsavedChanges || draftKeptForLater) return;
        using var _ = RuntimeLog.Bind(runtimeLog);
        // The draft captures the form exactly as typed, with no trimming and no validation.
        var result = await draftStore.SaveAsync(CreateDraft()).ConfigureAwait(true);
        if (!result.Success) StatusText.Text = "Draft not saved: " + result.Error;
    }

    /// <summary>
    /// While a scan runs, closing only cancels it. With unsaved changes it asks Save, Discard or
    /// Cancel; Save runs after this returns and closes the window once the project is saved.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing during a scan requests cancellation and keeps the window open; closing again
        // after the scan ends goes through the normal checks.
        if (scanCancellation is not null)
        {
            Cancel_Click(this, new RoutedEventArgs());
            e.Cancel = true;
        }
        else if (hasUnsavedChanges && !closeConfirmed)
        {
            switch (AskUnsavedChoice())
            {
                case UnsavedProjectChoice.Save:
                    e.Cancel = true;
                    // Deferred until after OnClosing returns, because the save can show dialogs;
                    // the close is cancelled here and SaveAndClose closes the window again.
                    Dispatcher.BeginInvoke(SaveAndClose);
                    break;
                case UnsavedProjectChoice.Discard:
                    // Stopped so a pending tick cannot write a new draft while the window closes.
                    draftTimer.Stop();
                    // The file store clears synchronously, so the draft is gone before the window
                    // closes.
                    _ = ClearDraftAsync();
                    break;
                default:
                    e.Cancel = true;
                    break;
            }
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // A tick that is still pending must not save a draft after the window has closed.
        draftTimer.Stop();
        base.OnClosed(e);
    }

    private async void SaveAndClose()
    {
        // A never-saved project goes through Save as; a cancelled or failed save leaves the window
        // open.
        if (!await SaveProjectAsync(projectPath is null).ConfigureAwait(true)) return;
        closeConfirmed = true;
        Close();
    }

    private async Task OpenProjectAsync(string path)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        using var operation = RuntimeLog.Begin("desktop", "open_project", path);
        try
        {
            // Saved as a full path, so the recent project and any later save do not depend on the
            // current directory.
            var fullPath = Path.GetFullPath(path);
            var project = await manifestSerializer.LoadProjectAsync(fullPath, CancellationToken.None).ConfigureAwait(true);
            ShowProject(project, fullPath);
            // The default output folder sits next to the project file: for example,
            // projects\show.json gives projects\renditionproof-output.
            OutputFolderBox.Text = Path.Combine(Path.GetDirectoryName(fullPath)!, "renditionproof-output");
            // The open is logged as finished before the preferences are saved, so a failure to
            // save preferences is not logged as a failed open.
            operation.End();
            await RememberRecentProjectAsync(fullPath).ConfigureAwait(true);
            StatusText.Text = "Opened " + fullPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // The form is not changed when loading fails, so the previous project stays as it was.
            operation.End("failed", ex);
            ShowError("The project could not be opened: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves to the open project file, or asks for a file for Save as and for a project never
    /// saved. ProjectSaveTarget refuses targets that would overwrite inputs or reports. A saved
    /// project clears the draft and becomes the recent project.
    /// </summary>
    private async Task<bool> SaveProjectAsync(bool saveAs)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        var project = ReadProject();
        // Validation comes before the file dialog, so an invalid project never asks for a file.
        if (ShowProjectErrors(project, "saved")) return false;
        // A project never saved has no target, so the request becomes Save as.
        saveAs |= projectPath is null;
        var target = projectPath;
        if (saveAs)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save RenditionProof project",
                Filter = ProjectFilter,
                FileName = string.IsNullOrWhiteSpace(project.Name) ? "project.json" : project.Name + ".json"
            };
            if (dialog.ShowDialog(this) != true) return false;
            target = dialog.FileName;
        }
        // The last scan's JSON report path is passed so the save target check can refuse it.
        var currentReport = lastOutputDirectory is null ? null : Path.Combine(lastOutputDirectory, JsonReportWriter.FileName);
        using var operation = RuntimeLog.Begin("desktop", "save_project", target!);
        try
        {
            // The path that Validate returns is the one written and remembered from here on.
            var destination = ProjectSaveTarget.Validate(project, target!, projectPath, currentReport, saveAs);
            await manifestSerializer.SaveProjectAsync(project, destination, CancellationToken.None).ConfigureAwait(true);
            operation.End();
            // The path and unsaved state change only after the write has succeeded.
            projectPath = destination;
            hasUnsavedChanges = false;
            // The draft is cleared unless it was kept for later.
            await ClearDraftAsync().ConfigureAwait(true);
            await RememberRecentProjectAsync(destination).ConfigureAwait(true);
            StatusText.Text = "Saved " + destination;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            operation.End("failed", ex);
            ShowError("The project was not saved: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A manifest with value errors does not load again, and the scan engine does not check
    /// values, so such a project is neither saved nor scanned; the errors are shown instead.
    /// </summary>
    private bool ShowProjectErrors(ProjectSpec project, string action)
    {
        // Warnings do not block; only Error-severity issues are listed, each as property and
        // message.
        var errors = ProjectManifestValidator.Validate(project).Issues
            .Where(issue => issue.Severity == ProjectValidationSeverity.Error)
            .Select(issue => $"{issue.Property}: {issue.Message}")
            .ToList();
        if (errors.Count == 0) return false;
        ShowError($"The project cannot be {action} yet: " + string.Join("; ", errors));
        return true;
    }

    /// <summary>
    /// Returns true when the caller may replace the form: nothing unsaved, the project was saved,
    /// or its changes (and the draft) were discarded.
    /// </summary>
    private async Task<bool> ConfirmUnsavedChangesAsync()
    {
        if (!hasUnsavedChanges) return true;
        switch (AskUnsavedChoice())
        {
            case UnsavedProjectChoice.Save:
                // Returns false when the save is cancelled or fails, so the caller keeps the form.
                return await SaveProjectAsync(false).ConfigureAwait(true);
            case UnsavedProjectChoice.Discard:
                // Discarding also removes the stored draft, unless it was kept for later.
                await ClearDraftAsync().ConfigureAwait(true);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Yes, No and any other result map to Save, Discard and Cancel.
    /// </summary>
    private UnsavedProjectChoice AskUnsavedChoice() =>
        MessageBox.Show(
            this,
            "The project has unsaved changes. Save them?\n\nYes saves, No discards them, Cancel goes back.",
            "RenditionProof",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => UnsavedProjectChoice.Save,
            MessageBoxResult.No => UnsavedProjectChoice.Discard,
            _ => UnsavedProjectChoice.Cancel
        };

    private async Task ClearDraftAsync()
    {
        // Stopped first so a pending tick cannot write the draft back after it has been cleared.
        draftTimer.Stop();
        if (draftKeptForLater) return;
        var result = await draftStore.ClearAsync().ConfigureAwait(true);
        if (!result.Success) StatusText.Text = "Draft not cleared: " + result.Error;
    }

    private async Task RememberRecentProjectAsync(string path)
    {
        // All current box values are saved along with the new recent path, not only the path.
        var current = CurrentPreferences();
        current.RecentProjectPath = path;
        var result = await preferencesStore.SaveAsync(current).ConfigureAwait(true);
        if (!result.Success) StatusText.Text = "Preferences not saved: " + result.Error;
    }

    /// <summary>
    /// Restarts the draft timer on every edit, so the draft is written 2 s after the last one.
    /// </summary>
    private void MarkChanged()
    {
        if (populating) return;
        hasUnsavedChanges = true;
        // Stop then Start restarts the interval: edits at 0 s and 1.5 s give a single draft write
        // at about 3.5 s.
        draftTimer.Stop();
        draftTimer.Start();
    }

    private void ShowProject(ProjectSpec project, string? path)
    {
        // The flag covers both the text box changes and the collection changes that filling the
        // form raises.
        populating = true;
        NameBox.Text = project.Name;
        MasterPathBox.Text = project.Master.Path;
        MasterKindBox.SelectedItem = project.Master.Kind;
        PreviousScanBox.Text = project.PreviousScanPath ?? string.Empty;
        renditions.Clear();
        // The project's rendition objects go into the grid themselves; ReadProject and CreateDraft
        // copy them back out.
        foreach (var rendition in project.Renditions) renditions.Add(rendition);
        expectations = project.Expectations;
        populating = false;
        // Set after populating is cleared, so a new project gets a null path and nothing unsaved.
        projectPath = path;
        hasUnsavedChanges = false;
        draftTimer.Stop();
        // Findings from another project are cleared along with lastResult.
        ShowResult(null);
    }

    /// <summary>
    /// Fills the form from a draft. The recovered form counts as unsaved, and the draft stays until
    /// the project is saved or discarded.
    /// </summary>
    private void ShowDraft(ProjectDraftDocument draft)
    {
        // The project path comes from SourceProjectPath first, then from a non-blank ManifestPath;
        // if neither is set, the draft is treated as never saved.
        ShowProject(new ProjectSpec
        {
            Name = draft.Name,
            Master = new InputSpec { Path = draft.MasterPath, Kind = draft.OriginalMasterKind },
            Renditions = draft.RenditionRecords,
            PreviousScanPath = draft.PreviousScanPath,
            Expectations = draft.Settings
        }, draft.SourceProjectPath ?? (string.IsNullOrWhiteSpace(draft.ManifestPath) ? null : draft.ManifestPath));
        // Set after ShowProject, which resets it to false.
        hasUnsavedChanges = true;
    }

    /// <summary>
    /// Builds the project from the form; a cell still being edited is committed first.
    /// </summary>
    private ProjectSpec ReadProject()
    {
        // Commits the row being edited, so its typed value is included in the project.
        RenditionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        return new ProjectSpec
        {
            Name = NameBox.Text.Trim(),
            Master = new InputSpec
            {
                Path = MasterPathBox.Text.Trim(),
                Kind = MasterKindBox.SelectedItem is InputKind kind ? kind : InputKind.Auto
            },
            Renditions = renditions.Select(Copy).ToList(),
            PreviousScanPath = string.IsNullOrWhiteSpace(PreviousScanBox.Text) ? null : PreviousScanBox.Text.Trim(),
            Expectations = expectations
        };
    }

    /// <summary>
    /// The draft holds the form as typed (a cell still being edited is not in it); the master's
    /// kind goes into OriginalMasterKind beside its path.
    /// </summary>
    private ProjectDraftDocument CreateDraft() => new()
    {
        SourceProjectPath = projectPath,
        ManifestPath = projectPath ?? string.Empty,
        Name = NameBox.Text,
        MasterPath = MasterPathBox.Text,
        OriginalMasterPath = MasterPathBox.Text,
        OriginalMasterKind = MasterKindBox.SelectedItem is InputKind kind ? kind : InputKind.Auto,
        PreviousScanPath = PreviousScanBox.Text,
        RenditionRecords = renditions.Select(Copy).ToList(),
        Settings = expectations
    };

    /// <summary>
    /// Copies each property named here, so a project or draft that has already been built is not
    /// changed by later grid edits.
    /// </summary>
    private static RenditionSpec Copy(RenditionSpec rendition) => new()
    {
        Id = rendition.Id,
        Locale = rendition.Locale,
        Path = rendition.Path,
        Kind = rendition.Kind,
        Confirmed = rendition.Confirmed,
        ExpectChangedFromPrevious = rendition.ExpectChangedFromPrevious
    };

    private void ShowResult(ScanResult? result)
    {
        lastResult = result;
        FindingsGrid.ItemsSource = result?.Findings;
        // The unknown grid lists the findings' unknown reasons in groups; a null result empties
        // both grids.
        UnknownGrid.ItemsSource = result is null ? null : UnknownReasonSummary.From(result.Findings).Groups;
    }

    /// <summary>
    /// Copies the studio, accent and tool command boxes into the preferences; blank boxes are stored
    /// as unset.
    /// </summary>
    private UserPreferences CurrentPreferences()
    {
        // These lines change the shared preferences object and return that same object rather than
        // a copy.
        preferences.StudioName = string.IsNullOrWhiteSpace(StudioNameBox.Text) ? null : StudioNameBox.Text.Trim();
        preferences.ReportAccentColor = string.IsNullOrWhiteSpace(AccentColorBox.Text) ? null : AccentColorBox.Text.Trim();
        preferences.FfprobeCommand = string.IsNullOrWhiteSpace(FfprobeCommandBox.Text) ? null : FfprobeCommandBox.Text.Trim();
        preferences.FfmpegCommand = string.IsNullOrWhiteSpace(FfmpegCommandBox.Text) ? null : FfmpegCommandBox.Text.Trim();
        return preferences;
    }

    private ReportBranding Branding()
    {
        // Branding follows what is typed in the boxes, whether or not the preferences have been
        // saved.
        var current = CurrentPreferences();
        return new ReportBranding(current.StudioName, current.ReportAccentColor);
    }

    private void SetRunning(bool running)
    {
        NewButton.IsEnabled = OpenButton.IsEnabled = SettingsButton.IsEnabled = ScanButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        // The message is shown both in the status line and in a modal dialog.
        MessageBox.Show(this, message, "RenditionProof", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
