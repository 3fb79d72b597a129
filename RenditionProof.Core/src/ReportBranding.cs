namespace RenditionProof.Core;

/// <summary>
/// An accent colour that is missing or not #RRGGBB falls back to the default report blue.
/// </summary>
public sealed record ReportBranding(string? StudioName = null, string? AccentColor = null)
{
    public const string DefaultAccentColor = "#175CD3";

    public string AccentColor { get; init; } = AccentColor is { Length: 7 } value && value[0] == '#' && value[1..].All(Uri.IsHexDigit)
        ? value
        : DefaultAccentColor;
}
