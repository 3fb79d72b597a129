using System.Text.Json;

namespace RenditionProof.Core;

public sealed class UserPreferences
{
    public string? RecentProjectPath { get; set; }

    public string? StudioName { get; set; }

    public string? ReportAccentColor { get; set; }

    /// <summary>Blank means the "ffprobe" command on PATH.</summary>
    public string? FfprobeCommand { get; set; }

    /// <summary>Blank means the "ffmpeg" command on PATH.</summary>
    public string? FfmpegCommand { get; set; }
}

/// <summary>
/// A load result always carries preferences, with an optional warning.
/// </summary>
public sealed record PreferencesLoadResult(UserPreferences Preferences, string? Warning);
public sealed record PreferencesSaveResult(bool Success, string? Error);

/// <summary>
/// Keeps the user's preferences in one JSON file, by default
/// LocalApplicationData/RenditionProof/preferences.json. Neither load nor save throws for file
/// problems: they are reported in the result instead.
/// </summary>
public sealed class UserPreferencesStore
{
    private readonly string path;

    public UserPreferencesStore(string? path = null)
    {
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenditionProof",
            "preferences.json");
    }

    /// <summary>
    /// A missing file gives the defaults with no warning (the first run); an unreadable or corrupt
    /// file gives the defaults with a warning naming the problem.
    /// </summary>
    public async Task<PreferencesLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return new(new UserPreferences(), null);
        try
        {
            await using var stream = File.OpenRead(path);
            var preferences = await JsonSerializer
                .DeserializeAsync<UserPreferences>(stream, ManifestSerializer.CreateJsonOptions(), cancellationToken)
                .ConfigureAwait(false);
            // A file holding only "null" is as unusable as a corrupt one.
            return preferences is null
                ? new(new UserPreferences(), "Preferences file is empty; defaults are used.")
                : new(preferences, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(new UserPreferences(), "Preferences could not be read; defaults are used: " + exception.Message);
        }
    }

    /// <summary>
    /// Replaces the file atomically; an IO or access failure gives Success false with its message.
    /// </summary>
    public async Task<PreferencesSaveResult> SaveAsync(UserPreferences preferences, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        try
        {
            await AtomicFileWriter.WriteAsync(
                path,
                (stream, token) => JsonSerializer.SerializeAsync(stream, preferences, ManifestSerializer.CreateJsonOptions(), token),
                cancellationToken).ConfigureAwait(false);
            return new(true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, exception.Message);
        }
    }
}
