/*
 * Tests the scan policy serializer, the built-in presets and the user preferences store. A
 * preset's expectations exported as a policy file must import back unchanged. Invalid policies are
 * refused both before saving and on loading. Preferences round-trip, and missing, corrupt or
 * unwritable files either fall back to defaults or report failure without throwing.
 */
using System.Text.Json;
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("rp-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task PresetExportedAsPolicyImportsAgain()
    {
        var path = Path.Combine(folder, "policy.json");
        // The speech-timing preset is expected to enable both the audio and the voice activity
        // checks, as asserted below. VideoStreamCount is changed so that a non-default value also
        // has to round-trip.
        var expectations = ScanPolicyPresets.CreateExpectations("speech-timing");
        expectations.VideoStreamCount = 1;

        await ScanPolicySerializer.SaveAsync(new ScanPolicyDocument { Expectations = expectations }, path);
        var loaded = await ScanPolicySerializer.LoadAsync(path);

        Assert.True(loaded.Expectations.AudioQuality.Enabled && loaded.Expectations.VoiceActivity.Enabled);
        Assert.Equal(
            JsonSerializer.Serialize(expectations, ManifestSerializer.CreateJsonOptions()),
            JsonSerializer.Serialize(loaded.Expectations, ManifestSerializer.CreateJsonOptions()));
        // Every listed preset id must build its expectations without throwing.
        Assert.All(ScanPolicyPresets.All, preset => ScanPolicyPresets.CreateExpectations(preset.Id));
        // An id missing from the preset list throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ScanPolicyPresets.CreateExpectations("broadcast"));
    }

    [Fact]
    public async Task BadPolicyIsRefused()
    {
        var path = Path.Combine(folder, "policy.json");
        var invalid = new ScanPolicyDocument();
        // A clipping threshold above 0 dBFS is out of range.
        invalid.Expectations.AudioQuality.ClippingThresholdDbFs = 0.5;
        var saveError = await Assert.ThrowsAsync<InvalidDataException>(() => ScanPolicySerializer.SaveAsync(invalid, path));
        Assert.Equal("Scan policy is invalid: expectations.audioQuality.clippingThresholdDbFs: Must be 0 dBFS or lower.", saveError.Message);
        // The refusal happens before any file is written.
        Assert.False(File.Exists(path));

        await ScanPolicySerializer.SaveAsync(new ScanPolicyDocument(), path);
        var json = await File.ReadAllTextAsync(path);
        // The default document is written with a confidence of 0.6; the text edit raises it to
        // 1.5, outside the allowed 0 to 1.
        await File.WriteAllTextAsync(path, json.Replace("\"minimumConfidence\": 0.6", "\"minimumConfidence\": 1.5"));
        var rangeError = await Assert.ThrowsAsync<InvalidDataException>(() => ScanPolicySerializer.LoadAsync(path));
        Assert.Contains("expectations.voiceActivity.minimumConfidence", rangeError.Message);

        // Every "enabled" key is renamed. The error names the one under audioQuality with a
        // 'policy.' prefix, reusing the manifest's wording.
        await File.WriteAllTextAsync(path, json.Replace("\"enabled\"", "\"on\""));
        var shapeError = await Assert.ThrowsAsync<InvalidDataException>(() => ScanPolicySerializer.LoadAsync(path));
        Assert.Equal("Unknown project manifest property 'policy.expectations.audioQuality.on'.", shapeError.Message);
    }

    [Fact]
    public async Task PreferencesSaveLoadAndFallBackToDefaults()
    {
        // The subfolder does not exist yet, so saving must create it.
        var store = new UserPreferencesStore(Path.Combine(folder, "sub", "preferences.json"));
        var missing = await store.LoadAsync();
        // A missing file gives no warning and default preferences.
        Assert.True(missing.Warning is null && missing.Preferences.StudioName is null);

        var saved = await store.SaveAsync(new UserPreferences
        {
            RecentProjectPath = "p.json", StudioName = "Studio", ReportAccentColor = "#112233",
            FfprobeCommand = @"C:\Tools\ffprobe.exe", FfmpegCommand = "ffmpeg7"
        });
        var loaded = await store.LoadAsync();
        Assert.True(saved.Success);
        Assert.Null(loaded.Warning);
        Assert.Equal(("p.json", "Studio", "#112233"), (loaded.Preferences.RecentProjectPath, loaded.Preferences.StudioName, loaded.Preferences.ReportAccentColor));
        Assert.Equal((@"C:\Tools\ffprobe.exe", "ffmpeg7"), (loaded.Preferences.FfprobeCommand, loaded.Preferences.FfmpegCommand));

        await File.WriteAllTextAsync(Path.Combine(folder, "sub", "preferences.json"), "{ \"studioName\": ");
        var corrupt = await store.LoadAsync();
        Assert.NotNull(corrupt.Warning);
        // Corrupt JSON gives a warning and falls back to defaults instead of throwing.
        Assert.Null(corrupt.Preferences.StudioName);

        // A file where the folder should be makes the save fail without throwing.
        var failed = await new UserPreferencesStore(Path.Combine(folder, "sub", "preferences.json", "x.json")).SaveAsync(new UserPreferences());
        Assert.False(failed.Success);
        // The failure is reported through Success and a non-empty Error.
        Assert.False(string.IsNullOrEmpty(failed.Error));
    }
}
