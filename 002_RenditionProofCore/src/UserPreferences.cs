namespace RenditionProof.Core;

/// <summary>
/// A load result always carries preferences, with an optional warning.
/// </summary>
public sealed record PreferencesLoadResult(UserPreferences Preferences, string? Warning);
public sealed record PreferencesSaveResult(bool Success, string? Error);
