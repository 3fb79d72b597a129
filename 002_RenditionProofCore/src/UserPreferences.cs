namespace RenditionProof.Core;

public sealed class UserPreferences
{
    public string? RecentProjectPath { get; set; }

    public string? StudioName { get; set; }

    public string? ReportAccentColor { get; set; }
}

/// <summary>
/// A load result always carries preferences, with an optional warning.
/// </summary>
public sealed record PreferencesLoadResult(UserPreferences Preferences, string? Warning);
public sealed record PreferencesSaveResult(bool Success, string? Error);
