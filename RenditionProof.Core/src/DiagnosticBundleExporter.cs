/*
 * Builds a local diagnostics zip that describes the environment and preferences with sensitive
 * values replaced. The export loads preferences, runs the environment doctor with both external
 * tools required, and turns each check and preference into a redacted form before serializing them
 * to JSON. The JSON, a fixed readme and a checksum list covering those two entries are written as
 * three zip entries through AtomicFileWriter. The finished file is then reopened and hashed, and
 * its path, length, hash and in-memory document are returned. One timestamp from the injected
 * clock is used for the document and for every entry time.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RenditionProof.Core;

/// <summary>Exports a privacy-conscious diagnostic bundle without project media, evidence, or identity.</summary>
public sealed class DiagnosticBundleExporter
{
    /// <summary>
    /// The checksum list names the other two entries by these constants, so renaming one changes
    /// both the archive layout and the checksum lines.
    /// </summary>
    public const string DiagnosticsEntryName = "diagnostics.json";
    public const string ReadmeEntryName = "README.txt";
    public const string ChecksumsEntryName = "checksums.sha256";
    /// <summary>
    /// Placeholders written in place of paths, organization values, unrecognized commands and
    /// malformed colors.
    /// </summary>
    public const string RedactedPath = "<redacted-path>";
    public const string ConfiguredValue = "<configured>";
    public const string CustomCommand = "<custom-command>";
    public const string InvalidValue = "<invalid>";

    /// <summary>
    /// Each entry is encoded once, and the same byte arrays are hashed and written, so
    /// checksums.sha256 matches the archived bytes exactly.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    /// <summary>
    /// Both letter cases are accepted here; SafeAccentColor uppercases the value after it passes.
    /// </summary>
    private static readonly SearchValues<char> HexadecimalCharacters = SearchValues.Create("0123456789abcdefABCDEF");
    private readonly EnvironmentDoctor doctor;
    private readonly Func<DateTimeOffset> utcNow;

    /// <summary>
    /// The internal overload accepts a substitute doctor and clock; this one uses the real doctor
    /// and the system UTC clock.
    /// </summary>
    public DiagnosticBundleExporter() : this(new EnvironmentDoctor(), static () => DateTimeOffset.UtcNow) { }

    internal DiagnosticBundleExporter(EnvironmentDoctor doctor, Func<DateTimeOffset> utcNow)
    {
        this.doctor = doctor ?? throw new ArgumentNullException(nameof(doctor));
        this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    public async Task<DiagnosticBundleResult> ExportAsync(
        DiagnosticBundleOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.OutputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.FfprobeCommand);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.FfmpegCommand);
        cancellationToken.ThrowIfCancellationRequested();

        // Relative paths resolve against the current directory, and a null ApplicationDirectory
        // falls back to the application base directory.
        string outputPath = Path.GetFullPath(options.OutputPath);
        string applicationDirectory = Path.GetFullPath(options.ApplicationDirectory ?? AppContext.BaseDirectory);
        (UserPreferences preferences, bool loadWarning, string settingsSource) =
            await LoadPreferencesAsync(options, cancellationToken).ConfigureAwait(false);
        // Both tools are always required here, so both are inspected; only the voice-activity
        // requirement follows the options.
        DoctorResult result = await doctor.CheckAsync(
                options.FfprobeCommand,
                options.FfmpegCommand,
                applicationDirectory,
                options.VoiceActivityPluginPath,
                options.VoiceActivityModelPath,
                options.VoiceActivityDetectorType,
                requireFfprobe: true,
                requireFfmpeg: true,
                options.RequireVoiceActivity,
                cancellationToken)
            .ConfigureAwait(false);

        DateTimeOffset generatedAtUtc = utcNow().ToUniversalTime();
        DiagnosticBundleDocument document = new()
        {
            GeneratedAtUtc = generatedAtUtc,
            Preferences = CreatePreferenceSummary(options, preferences, loadWarning, settingsSource),
            Checks = result.Checks.Select(CreateSafeCheck).ToList()
        };

        byte[] diagnostics = Utf8WithoutBom.GetBytes(
            JsonSerializer.Serialize(document, ManifestSerializer.CreateJsonOptions()) + Environment.NewLine);
        byte[] readme = Utf8WithoutBom.GetBytes(CreateReadme());
        // The checksum list covers the diagnostics and readme entries only, not itself.
        byte[] checksums = Utf8WithoutBom.GetBytes(CreateChecksums(diagnostics, readme));

        // The callback fills the stream that AtomicFileWriter publishes; leaveOpen is true so
        // disposing the archive, which writes the zip directory, does not close that stream.
        await AtomicFileWriter.WriteAsync(
                outputPath,
                async (stream, token) =>
                {
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
                    await WriteEntryAsync(archive, DiagnosticsEntryName, diagnostics, generatedAtUtc, token)
                        .ConfigureAwait(false);
                    await WriteEntryAsync(archive, ReadmeEntryName, readme, generatedAtUtc, token)
                        .ConfigureAwait(false);
                    await WriteEntryAsync(archive, ChecksumsEntryName, checksums, generatedAtUtc, token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);

        // The published file is reopened so the returned hash and length describe the bytes
        // actually on disk.
        await using FileStream published = new(
            outputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] fileHash = await SHA256.HashDataAsync(published, cancellationToken).ConfigureAwait(false);
        return new DiagnosticBundleResult(outputPath, published.Length, Convert.ToHexString(fileHash).ToLowerInvariant(), document);
    }

    private static async Task<(UserPreferences Preferences, bool LoadWarning, string SettingsSource)>
        LoadPreferencesAsync(DiagnosticBundleOptions options, CancellationToken cancellationToken)
    {
        // Caller-supplied preferences skip the store entirely and never report a load warning.
        if (options.Preferences is not null)
        {
            return (options.Preferences, false, "in-memory");
        }

        var store = new UserPreferencesStore(options.PreferencesPath);
        PreferencesLoadResult result = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A store warning becomes a flag only; the source is "default" without a path and the
        // redacted placeholder with one.
        return (result.Preferences, result.Warning is not null, options.PreferencesPath is null ? "default" : RedactedPath);
    }

    /// <summary>
    /// Every preference is reduced to a placeholder, a null when unset, or a validated value, so no
    /// path or organization text reaches the bundle.
    /// </summary>
    private static DiagnosticPreferenceSummary CreatePreferenceSummary(
        DiagnosticBundleOptions options,
        UserPreferences preferences,
        bool loadWarning,
        string settingsSource) => new()
    {
        LoadWarning = loadWarning,
        SettingsSource = settingsSource,
        FfprobeCommand = RedactCommand(options.FfprobeCommand, "ffprobe"),
        FfmpegCommand = RedactCommand(options.FfmpegCommand, "ffmpeg"),
        RecentProjectPath = string.IsNullOrWhiteSpace(preferences.RecentProjectPath) ? null : RedactedPath,
        StudioName = string.IsNullOrWhiteSpace(preferences.StudioName) ? null : ConfiguredValue,
        ReportAccentColor = SafeAccentColor(preferences.ReportAccentColor)
    };

    /// <summary>
    /// "#a1b2c3" passes and becomes "#A1B2C3"; "a1b2c3" (length 6), "#GG0000" or null all give the
    /// invalid placeholder.
    /// </summary>
    private static string SafeAccentColor(string? value)
    {
        if (value is null || value.Length != 7 || value[0] != '#' ||
            value.AsSpan(1).IndexOfAnyExcept(HexadecimalCharacters) >= 0)
        {
            return InvalidValue;
        }

        return value.ToUpperInvariant();
    }

    /// <summary>
    /// " FFmpeg " matches the default and returns "ffmpeg"; a null or blank value also returns the
    /// default name.
    /// </summary>
    private static string RedactCommand(string? value, string defaultCommand)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value.Trim(), defaultCommand, StringComparison.OrdinalIgnoreCase))
        {
            return defaultCommand;
        }

        string trimmed = value.Trim();
        // A rooted value or one with either separator becomes the redacted path, while a bare name
        // such as "ffmpeg-6" becomes the custom-command placeholder.
        return Path.IsPathFullyQualified(trimmed) || trimmed.Contains(Path.DirectorySeparatorChar)
            || trimmed.Contains(Path.AltDirectorySeparatorChar)
            ? RedactedPath
            : CustomCommand;
    }

    /// <summary>
    /// The doctor's own message can contain tool commands, resolved paths and exception text, so it
    /// is dropped and a message is rebuilt from the id and status alone.
    /// </summary>
    private static DiagnosticCheck CreateSafeCheck(DoctorCheck check)
    {
        string message = check.Id switch
        {
            "RP.DOCTOR.OS" => $"Operating-system support check {Outcome(check.Status)}; detected {RuntimeInformation.OSDescription}.",
            "RP.DOCTOR.ARCHITECTURE" => $"Process-architecture check {Outcome(check.Status)}; detected {RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}.",
            "RP.DOCTOR.DOTNET" => $"Runtime check {Outcome(check.Status)}; detected {RuntimeInformation.FrameworkDescription}.",
            "RP.DOCTOR.FFPROBE" => $"FFprobe availability check {Outcome(check.Status)}.",
            "RP.DOCTOR.FFMPEG" => $"FFmpeg availability check {Outcome(check.Status)}.",
            "RP.DOCTOR.VAD" => $"Optional voice-activity component check {Outcome(check.Status)}.",
            _ => $"Component check {Outcome(check.Status)}."
        };
        return new DiagnosticCheck(check.Id, check.Component, check.Status, message);
    }

    /// <summary>
    /// Any status value outside the four named ones reads as "completed".
    /// </summary>
    private static string Outcome(DoctorCheckStatus status) => status switch
    {
        DoctorCheckStatus.Pass => "passed",
        DoctorCheckStatus.Warning => "completed with a warning",
        DoctorCheckStatus.Fail => "failed",
        DoctorCheckStatus.Skipped => "was skipped",
        _ => "completed"
    };

    private static string CreateReadme() =>
        """
        RenditionProof local diagnostics bundle

        This archive was created locally and is not uploaded automatically.
        Review it before sharing it with support.

        Included:
        - RenditionProof and runtime versions
        - operating-system and process architecture
        - external-tool and optional VAD readiness status
        - a redacted preference summary

        Excluded:
        - source media
        - project manifests
        - scan reports and evidence
        - license secrets
        - user and machine names

        Absolute and configured file-system paths are represented as <redacted-path>.
        Configured organization values are represented as <configured>.
        """ + Environment.NewLine;

    /// <summary>
    /// Each line is the lowercase hex digest, two spaces, then the entry name.
    /// </summary>
    private static string CreateChecksums(byte[] diagnostics, byte[] readme) =>
        $"{Sha256(diagnostics)}  {DiagnosticsEntryName}{Environment.NewLine}" +
        $"{Sha256(readme)}  {ReadmeEntryName}{Environment.NewLine}";

    private static string Sha256(byte[] content) =>
        Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    private static async Task WriteEntryAsync(
        ZipArchive archive,
        string name,
        byte[] content,
        DateTimeOffset timestamp,
        CancellationToken cancellationToken)
    {
        // Entry times come from the generation timestamp rather than the moment of writing.
        ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = timestamp;
        await using Stream stream = entry.Open();
        await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
    }
}
