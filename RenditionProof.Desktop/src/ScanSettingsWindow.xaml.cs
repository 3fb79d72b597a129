/*
 * Edits a copy of a ProjectExpectations in a settings dialog. Populate writes each value into text
 * boxes and checkboxes, and ReadFormCore parses them back using invariant-culture rules. On each
 * refresh, EvaluateSettingsForm collects parse errors and then runs the core manifest validator on
 * a throwaway project that wraps the parsed expectations. Errors whose path is in
 * settingsFieldHints appear beside the matching box. Presets and imported JSON policies only
 * refill the form, while Apply and Export read it through ReadValidatedForm, which throws on any
 * error, so Result changes only on a clean read. The populatingSettings flag and the late creation
 * of settingsFieldHints keep validation off while the form is half filled.
 */
using RenditionProof.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RenditionProof.Desktop;

public partial class ScanSettingsWindow : Window
{
    /// <summary>
    /// Set while Populate writes the boxes. Each Text assignment raises TextChanged, and while this
    /// is true RefreshSettingsFieldValidation returns at once. The form is then validated once at
    /// the end rather than per field against a mix of old and new values.
    /// </summary>
    private bool populatingSettings;
    /// <summary>
    /// Maps a validator property path to the box it describes and the text block that shows its
    /// error. It stays null until InitializeSettingsFieldHints runs, which keeps
    /// RefreshSettingsFieldValidation from doing anything before then.
    /// </summary>
    private Dictionary<string, (TextBox Input, TextBlock ErrorText)>? settingsFieldHints;
    private readonly IRuntimeLog runtimeLog;

    /// <summary>
    /// Keys must match both the property argument passed in ReadFormCore and the Property of issues
    /// from ProjectManifestValidator, or an error goes into the errors dictionary without reaching
    /// a box. Checkbox settings have no entry because they cannot fail to parse.
    /// </summary>
    private void InitializeSettingsFieldHints()
    {
        settingsFieldHints = new Dictionary<string, (TextBox Input, TextBlock ErrorText)>(StringComparer.Ordinal)
        {
            ["expectations.durationToleranceSeconds"] = (DurationToleranceBox, DurationToleranceErrorText),
            ["expectations.videoStreamCount"] = (VideoStreamCountBox, VideoStreamCountErrorText),
            ["expectations.audioStreamCount"] = (AudioStreamCountBox, AudioStreamCountErrorText),
            ["expectations.subtitleStreamCount"] = (SubtitleStreamCountBox, SubtitleStreamCountErrorText),
            ["expectations.audioQuality.silenceThresholdDbFs"] = (SilenceThresholdBox, SilenceThresholdErrorText),
            ["expectations.audioQuality.longSilenceSeconds"] = (LongSilenceBox, LongSilenceErrorText),
            ["expectations.audioQuality.headTailSilenceSeconds"] = (HeadTailSilenceBox, HeadTailSilenceErrorText),
            ["expectations.audioQuality.clippingThresholdDbFs"] = (ClippingThresholdBox, ClippingThresholdErrorText),
            ["expectations.audioQuality.maxClippedSamplePercent"] = (MaxClippedPercentBox, MaxClippedPercentErrorText),
            ["expectations.audioQuality.maxChannelBalanceDb"] = (MaxChannelBalanceBox, MaxChannelBalanceErrorText),
            ["expectations.voiceActivity.minimumConfidence"] = (MinimumConfidenceBox, MinimumConfidenceErrorText),
            ["expectations.voiceActivity.globalOffsetToleranceSeconds"] = (GlobalOffsetBox, GlobalOffsetErrorText),
            ["expectations.voiceActivity.boundaryToleranceSeconds"] = (BoundaryToleranceBox, BoundaryToleranceErrorText),
            ["expectations.voiceActivity.missingSpeechRegionSeconds"] = (MissingSpeechBox, MissingSpeechErrorText),
            ["expectations.voiceActivity.driftToleranceSeconds"] = (DriftToleranceBox, DriftToleranceErrorText),
            ["expectations.voiceActivity.minimumAlignmentCoverage"] = (AlignmentCoverageBox, AlignmentCoverageErrorText),
            ["expectations.voiceActivity.minimumSpeechOverlapRatio"] = (SpeechOverlapBox, SpeechOverlapErrorText)
        };
    }

    private void SettingsField_Changed(object sender, TextChangedEventArgs e)
    {
        RefreshSettingsFieldValidation();
    }

    /// <summary>
    /// Skipped before the hint map exists or while Populate runs; Populate calls this itself once
    /// its finally block has reset the flag.
    /// </summary>
    private void RefreshSettingsFieldValidation()
    {
        if (settingsFieldHints is null || populatingSettings)
        {
            return;
        }

        EvaluateSettingsForm();
    }

    /// <summary>
    /// Returns the parsed expectations together with every error, keyed by property path. Parse
    /// errors go in first. The validator then sees NaN for an unparsable number or null for a bad
    /// integer, and TryAdd keeps the parse message if the validator also flags that property. Only
    /// Error-severity issues are collected, so warnings never block Apply or Export.
    /// </summary>
    private (ProjectExpectations? Expectations, Dictionary<string, string> Errors) EvaluateSettingsForm()
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var expectations = ReadFormCore(errors);
        // ProjectManifestValidator checks whole projects, so the expectations are wrapped in a
        // placeholder with one video master and one confirmed rendition; only Expectations comes
        // from the form.
        var validationProject = new ProjectSpec
        {
            Name = "Settings validation",
            Master = new InputSpec { Path = "master.mp4", Kind = InputKind.Video },
            Renditions = [new RenditionSpec { Id = "settings", Locale = "und", Path = "rendition.mp4", Kind = InputKind.Video, Confirmed = true }],
            Expectations = expectations
        };

        foreach (var issue in ProjectManifestValidator.Validate(validationProject).Issues.Where(issue => issue.Severity == ProjectValidationSeverity.Error))
        {
            errors.TryAdd(issue.Property, issue.Message);
        }

        if (settingsFieldHints is not null)
        {
            // Every mapped field is rewritten on each pass, so a box that was corrected has its
            // message cleared and its error block collapsed. For example, a bad
            // VideoStreamCountBox shows "expectations.videoStreamCount: Expected video streams
            // must be a whole number or blank."
            foreach (var (property, field) in settingsFieldHints)
            {
                var error = errors.TryGetValue(property, out var message) ? $"{property}: {message}" : string.Empty;
                field.ErrorText.Text = error;
                field.ErrorText.ToolTip = error;
                field.ErrorText.Visibility = error.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                // Mirrors the message into the input's automation help text, so assistive tools
                // read the same error as the visible block; an empty string clears it.
                AutomationProperties.SetHelpText(field.Input, error);
            }
        }

        return (expectations, errors);
    }

    /// <summary>
    /// With errors null the when filter fails and the ArgumentException from RequiredNumber
    /// propagates. Otherwise the message is stored under property and NaN is returned so reading
    /// continues with the next field. Example: "1,5" fails invariant parsing, so errors gets the
    /// decimal-separator message and the field becomes NaN.
    /// </summary>
    private static double ReadSettingsNumber(string text, string label, string property, Dictionary<string, string>? errors)
    {
        try
        {
            return RequiredNumber(text, label);
        }
        catch (ArgumentException exception) when (errors is not null)
        {
            errors[property] = exception.Message;
            return double.NaN;
        }
    }

    /// <summary>
    /// Same pattern for optional integers. Blank text gives null with no error, while text like
    /// "2.0" records an error and also yields null, so the returned value alone cannot tell blank
    /// from invalid.
    /// </summary>
    private static int? ReadSettingsInteger(string text, string label, string property, Dictionary<string, string>? errors)
    {
        try
        {
            return OptionalInteger(text, label);
        }
        catch (ArgumentException exception) when (errors is not null)
        {
            errors[property] = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Populate runs before InitializeSettingsFieldHints, so its trailing refresh does nothing
    /// here. The explicit refresh afterwards shows errors for the starting values. The caller's
    /// object is only cloned, never edited.
    /// </summary>
    public ScanSettingsWindow(ProjectExpectations expectations, IRuntimeLog? runtimeLog = null)
    {
        this.runtimeLog = runtimeLog ?? App.RuntimeLogger;
        ArgumentNullException.ThrowIfNull(expectations);
        InitializeComponent();
        Result = Clone(expectations);
        Populate(Result);
        InitializeSettingsFieldHints();
        RefreshSettingsFieldValidation();
        // Selecting the first preset only picks it in the list; the form keeps the passed-in
        // values until LoadPreset_Click copies the preset in.
        PresetBox.ItemsSource = ScanPolicyPresets.All;
        PresetBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Holds a clone of the constructor argument until Apply succeeds, and the validated form
    /// contents after that; Cancel leaves it as it was.
    /// </summary>
    public ProjectExpectations Result { get; private set; }

    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => PresetDescriptionText.Text = PresetBox.SelectedItem is ScanPolicyPreset preset ? preset.Description : string.Empty;

    private void LoadPreset_Click(object sender, RoutedEventArgs e)
    {
        // Loading overwrites every field, including ones the user has already edited; with no
        // selection nothing happens.
        if (PresetBox.SelectedItem is ScanPolicyPreset preset) Populate(ScanPolicyPresets.CreateExpectations(preset.Id));
    }

    /// <summary>
    /// Returns without change if the dialog is cancelled. Only I/O, access and invalid-data
    /// failures are shown in a message box. The loaded expectations are not checked here, but
    /// Populate's closing refresh marks any invalid values beside their boxes.
    /// </summary>
    private async void ImportPolicy_Click(object sender, RoutedEventArgs e)
    {
        using var logging = RuntimeLog.Bind(runtimeLog);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import explicit RenditionProof scan policy",
            Filter = "RenditionProof policy (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which Populate and the control writes
            // after it need.
            var policy = await ScanPolicySerializer.LoadAsync(dialog.FileName).ConfigureAwait(true);
            Populate(policy.Expectations);
            // Clearing the selection shows the form no longer matches a preset. The description is
            // written after it because PresetBox_SelectionChanged resets that text to empty on a
            // selection change.
            PresetBox.SelectedIndex = -1;
            PresetDescriptionText.Text = "Imported explicit team policy: " + dialog.FileName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, exception.Message, "Policy import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Validation runs before the save dialog opens, so a form with errors never reaches a file.
    /// The ArgumentException from ReadValidatedForm carries the joined error list into the message
    /// box.
    /// </summary>
    private async void ExportPolicy_Click(object sender, RoutedEventArgs e)
    {
        using var logging = RuntimeLog.Bind(runtimeLog);
        try
        {
            var expectations = ReadValidatedForm();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export explicit RenditionProof scan policy",
                Filter = "RenditionProof policy (*.json)|*.json",
                FileName = "renditionproof-policy.json"
            };
            if (dialog.ShowDialog(this) != true) return;
            await ScanPolicySerializer.SaveAsync(new ScanPolicyDocument { Expectations = expectations }, dialog.FileName).ConfigureAwait(true);
            PresetDescriptionText.Text = "Exported explicit team policy: " + dialog.FileName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            MessageBox.Show(this, exception.Message, "Policy export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Result is replaced only if ReadValidatedForm succeeds, and setting DialogResult to true then
    /// closes the modal window. On failure the window stays open and the rejection is logged as a
    /// warning together with the exception.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        using var _ = RuntimeLog.Bind(runtimeLog);
        try
        {
            Result = ReadValidatedForm();
            RuntimeLog.Write("settings", "scan_settings_applied");
            DialogResult = true;
        }
        catch (ArgumentException exception)
        {
            RuntimeLog.Write("settings", "scan_settings_rejected", "validation_failed", level: "warning", exception: exception);
            MessageBox.Show(this, exception.Message, "Invalid scan settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Result keeps whatever value it had, either the clone of the constructor argument or nothing
    /// new.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Populate(ProjectExpectations value)
    {
        populatingSettings = true;
        try
        {
        DurationToleranceBox.Text = Number(value.DurationToleranceSeconds);
        VideoStreamCountBox.Text = OptionalInteger(value.VideoStreamCount);
        AudioStreamCountBox.Text = OptionalInteger(value.AudioStreamCount);
        SubtitleStreamCountBox.Text = OptionalInteger(value.SubtitleStreamCount);
        RequireAudioLanguageTagBox.IsChecked = value.RequireAudioLanguageTag;
        var audio = value.AudioQuality;
        AudioEnabledBox.IsChecked = audio.Enabled;
        SilenceThresholdBox.Text = Number(audio.SilenceThresholdDbFs);
        LongSilenceBox.Text = Number(audio.LongSilenceSeconds);
        HeadTailSilenceBox.Text = Number(audio.HeadTailSilenceSeconds);
        ClippingThresholdBox.Text = Number(audio.ClippingThresholdDbFs);
        MaxClippedPercentBox.Text = Number(audio.MaxClippedSamplePercent);
        MaxChannelBalanceBox.Text = Number(audio.MaxChannelBalanceDb);
        var voice = value.VoiceActivity;
        VoiceEnabledBox.IsChecked = voice.Enabled;
        MinimumConfidenceBox.Text = Number(voice.MinimumConfidence);
        GlobalOffsetBox.Text = Number(voice.GlobalOffsetToleranceSeconds);
        BoundaryToleranceBox.Text = Number(voice.BoundaryToleranceSeconds);
        MissingSpeechBox.Text = Number(voice.MissingSpeechRegionSeconds);
        DriftToleranceBox.Text = Number(voice.DriftToleranceSeconds);
        AlignmentCoverageBox.Text = Number(voice.MinimumAlignmentCoverage);
        SpeechOverlapBox.Text = Number(voice.MinimumSpeechOverlapRatio);
        }
        finally
        {
            // Reset in finally so a throwing write cannot leave validation switched off for the
            // rest of the window's life.
            populatingSettings = false;
        }

        RefreshSettingsFieldValidation();
    }

    /// <summary>
    /// Strict read: the first unparsable field throws ArgumentException instead of being collected.
    /// </summary>
    private ProjectExpectations ReadForm() => ReadFormCore(null);

    /// <summary>
    /// Every field is parsed even after an earlier one fails, so a single pass collects all parse
    /// errors. IsChecked == true maps both an unchecked and an indeterminate checkbox to false.
    /// </summary>
    private ProjectExpectations ReadFormCore(Dictionary<string, string>? parseErrors) => new()
    {
        DurationToleranceSeconds = ReadSettingsNumber(DurationToleranceBox.Text, "Duration tolerance", "expectations.durationToleranceSeconds", parseErrors),
        VideoStreamCount = ReadSettingsInteger(VideoStreamCountBox.Text, "Expected video streams", "expectations.videoStreamCount", parseErrors),
        AudioStreamCount = ReadSettingsInteger(AudioStreamCountBox.Text, "Expected audio streams", "expectations.audioStreamCount", parseErrors),
        SubtitleStreamCount = ReadSettingsInteger(SubtitleStreamCountBox.Text, "Expected subtitle streams", "expectations.subtitleStreamCount", parseErrors),
        RequireAudioLanguageTag = RequireAudioLanguageTagBox.IsChecked == true,
        AudioQuality = new AudioQualityExpectations
        {
            Enabled = AudioEnabledBox.IsChecked == true,
            SilenceThresholdDbFs = ReadSettingsNumber(SilenceThresholdBox.Text, "Silence threshold", "expectations.audioQuality.silenceThresholdDbFs", parseErrors),
            LongSilenceSeconds = ReadSettingsNumber(LongSilenceBox.Text, "Long silence limit", "expectations.audioQuality.longSilenceSeconds", parseErrors),
            HeadTailSilenceSeconds = ReadSettingsNumber(HeadTailSilenceBox.Text, "Head/tail silence limit", "expectations.audioQuality.headTailSilenceSeconds", parseErrors),
            ClippingThresholdDbFs = ReadSettingsNumber(ClippingThresholdBox.Text, "Clipping threshold", "expectations.audioQuality.clippingThresholdDbFs", parseErrors),
            MaxClippedSamplePercent = ReadSettingsNumber(MaxClippedPercentBox.Text, "Maximum clipped samples", "expectations.audioQuality.maxClippedSamplePercent", parseErrors),
            MaxChannelBalanceDb = ReadSettingsNumber(MaxChannelBalanceBox.Text, "Maximum channel imbalance", "expectations.audioQuality.maxChannelBalanceDb", parseErrors)
        },
        VoiceActivity = new VoiceActivityExpectations
        {
            Enabled = VoiceEnabledBox.IsChecked == true,
            MinimumConfidence = ReadSettingsNumber(MinimumConfidenceBox.Text, "Minimum confidence", "expectations.voiceActivity.minimumConfidence", parseErrors),
            GlobalOffsetToleranceSeconds = ReadSettingsNumber(GlobalOffsetBox.Text, "Global offset tolerance", "expectations.voiceActivity.globalOffsetToleranceSeconds", parseErrors),
            BoundaryToleranceSeconds = ReadSettingsNumber(BoundaryToleranceBox.Text, "Boundary tolerance", "expectations.voiceActivity.boundaryToleranceSeconds", parseErrors),
            MissingSpeechRegionSeconds = ReadSettingsNumber(MissingSpeechBox.Text, "Missing speech region", "expectations.voiceActivity.missingSpeechRegionSeconds", parseErrors),
            DriftToleranceSeconds = ReadSettingsNumber(DriftToleranceBox.Text, "Drift tolerance", "expectations.voiceActivity.driftToleranceSeconds", parseErrors),
            MinimumAlignmentCoverage = ReadSettingsNumber(AlignmentCoverageBox.Text, "Minimum alignment coverage", "expectations.voiceActivity.minimumAlignmentCoverage", parseErrors),
            MinimumSpeechOverlapRatio = ReadSettingsNumber(SpeechOverlapBox.Text, "Minimum speech overlap", "expectations.voiceActivity.minimumSpeechOverlapRatio", parseErrors)
        }
    };

    /// <summary>
    /// Throws ArgumentException listing every error as "path: message" on its own line. With no
    /// errors the expectations are returned, and they are never null because ReadFormCore always
    /// builds an object.
    /// </summary>
    private ProjectExpectations ReadValidatedForm()
    {
        var (expectations, errors) = EvaluateSettingsForm();
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors.Select(issue => issue.Key + ": " + issue.Value)));
        }

        return expectations!;
    }

    /// <summary>
    /// Copies field by field and builds new AudioQuality and VoiceActivity objects, so the copy
    /// shares no nested instances with value.
    /// </summary>
    private static ProjectExpectations Clone(ProjectExpectations value) => new()
    {
        DurationToleranceSeconds = value.DurationToleranceSeconds,
        VideoStreamCount = value.VideoStreamCount,
        AudioStreamCount = value.AudioStreamCount,
        SubtitleStreamCount = value.SubtitleStreamCount,
        RequireAudioLanguageTag = value.RequireAudioLanguageTag,
        AudioQuality = new AudioQualityExpectations
        {
            Enabled = value.AudioQuality.Enabled,
            SilenceThresholdDbFs = value.AudioQuality.SilenceThresholdDbFs,
            LongSilenceSeconds = value.AudioQuality.LongSilenceSeconds,
            HeadTailSilenceSeconds = value.AudioQuality.HeadTailSilenceSeconds,
            ClippingThresholdDbFs = value.AudioQuality.ClippingThresholdDbFs,
            MaxClippedSamplePercent = value.AudioQuality.MaxClippedSamplePercent,
            MaxChannelBalanceDb = value.AudioQuality.MaxChannelBalanceDb
        },
        VoiceActivity = new VoiceActivityExpectations
        {
            Enabled = value.VoiceActivity.Enabled,
            MinimumConfidence = value.VoiceActivity.MinimumConfidence,
            GlobalOffsetToleranceSeconds = value.VoiceActivity.GlobalOffsetToleranceSeconds,
            BoundaryToleranceSeconds = value.VoiceActivity.BoundaryToleranceSeconds,
            MissingSpeechRegionSeconds = value.VoiceActivity.MissingSpeechRegionSeconds,
            DriftToleranceSeconds = value.VoiceActivity.DriftToleranceSeconds,
            MinimumAlignmentCoverage = value.VoiceActivity.MinimumAlignmentCoverage,
            MinimumSpeechOverlapRatio = value.VoiceActivity.MinimumSpeechOverlapRatio
        }
    };

    /// <summary>
    /// Blank or whitespace-only text fails, since these numbers are required. NumberStyles.Float
    /// accepts a sign, surrounding spaces and an exponent, so "1e-3" parses to 0.001, but it
    /// rejects thousands separators.
    /// </summary>
    private static double RequiredNumber(string text, string label)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            throw new ArgumentException(label + " must be a number using '.' as the decimal separator.");
        }

        return value;
    }

    /// <summary>
    /// Whitespace-only text counts as blank and returns null without an error.
    /// </summary>
    private static int? OptionalInteger(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            throw new ArgumentException(label + " must be a whole number or blank.");
        }

        return value;
    }

    /// <summary>
    /// Round-trip format with the invariant culture, so Populate writes text that RequiredNumber
    /// parses back to the same double. For example, 0.1 stays "0.1" and never becomes "0,1" under a
    /// comma-decimal culture.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty text, which OptionalInteger(string) reads back as null, so a missing
    /// count survives a Populate and read cycle.
    /// </summary>
    private static string OptionalInteger(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
