/*
 * Covers the manifest serializer and two other document serializers. A sample project saved as
 * JSON and as YAML must load back to the same JSON form. Unknown, missing, duplicate or malformed
 * properties are refused with messages naming the manifest path. Validation issues come back in a
 * fixed order under their property paths. Batch summaries with inconsistent totals and watch state
 * with an extra property are refused. Each test gets its own temporary folder, deleted on dispose.
 */
using System.Text.Json;
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class ManifestTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test starts
    /// with an empty folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("rp-manifest-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The French path is the literal text "null", not a null value, so the round trip checks that
    /// it stays a string. The three input kinds give the tool requirement check below something to
    /// resolve.
    /// </summary>
    private static ProjectSpec Sample() => new()
    {
        Name = "Feature",
        Master = new InputSpec { Path = "media/master.mov", Kind = InputKind.Video },
        Renditions =
        [
            new RenditionSpec { Id = "fr", Locale = "fr-FR", Path = "null", Kind = InputKind.Audio, Confirmed = true, ExpectChangedFromPrevious = true },
            new RenditionSpec { Id = "de", Locale = "de-DE", Path = "media/de", Kind = InputKind.Directory }
        ],
        Expectations = new ProjectExpectations
        {
            DurationToleranceSeconds = 0.1,
            AudioStreamCount = 2,
            AudioQuality = new AudioQualityExpectations { Enabled = true, MaxClippedSamplePercent = 0.3 }
        }
    };

    /// <summary>
    /// Writes the text under the given name and returns whatever loading throws. The name's
    /// extension matters, as the .txt case shows. ThrowsAnyAsync also accepts derived types, so
    /// callers assert the exact exception type themselves.
    /// </summary>
    private async Task<Exception> LoadFails(string name, string text)
    {
        var path = Path.Combine(folder, name);
        await File.WriteAllTextAsync(path, text);
        return await Assert.ThrowsAnyAsync<Exception>(() => new ManifestSerializer().LoadProjectAsync(path, default));
    }

    [Fact]
    public async Task ProjectSavedAsJsonAndYamlLoadsBackEqual()
    {
        var serializer = new ManifestSerializer();
        // Both formats are compared against one canonical JSON form of the in-memory sample, made
        // with the serializer's own options, rather than against each other's files.
        var expected = JsonSerializer.Serialize(Sample(), ManifestSerializer.CreateJsonOptions());
        foreach (var name in new[] { "project.json", "project.yaml" })
        {
            var path = Path.Combine(folder, name);
            await serializer.SaveProjectAsync(Sample(), path, default);
            var loaded = await serializer.LoadProjectAsync(path, default);
            Assert.Equal(expected, JsonSerializer.Serialize(loaded, ManifestSerializer.CreateJsonOptions()));
            // The loaded project must resolve to the same tool requirements as the sample, so the
            // kinds survived both formats.
            Assert.Equal(new ProjectToolRequirements(true, true, false), ProjectToolRequirementResolver.Resolve(loaded));
        }

        // Null-valued properties are written out rather than omitted, which the missing-property
        // case in the next test relies on.
        Assert.Contains("\"previousScanPath\": null", await File.ReadAllTextAsync(Path.Combine(folder, "project.json")));
    }

    [Fact]
    public async Task ManifestWithWrongShapeOrSyntaxIsRefused()
    {
        var path = Path.Combine(folder, "project.json");
        await new ManifestSerializer().SaveProjectAsync(Sample(), path, default);
        var json = await File.ReadAllTextAsync(path);

        // Each case changes one thing: a renamed property, a removed required property, a repeated
        // YAML key, an unclosed YAML sequence, and an unsupported extension.
        var unknown = await LoadFails("a.json", json.Replace("\"locale\"", "\"language\""));
        var missing = await LoadFails("b.json", json.Replace("\"previousScanPath\": null,", ""));
        var repeated = await LoadFails("c.yml", "name: a\nname: b\n");
        var malformed = await LoadFails("d.yaml", "name: [a\n");
        var extension = await LoadFails("e.txt", json);

        // Paths in messages start with 'project.' and carry array indices, so the renamed locale
        // of the first rendition becomes 'project.renditions[0].language'.
        Assert.Equal("Unknown project manifest property 'project.renditions[0].language'.", Assert.IsType<InvalidDataException>(unknown).Message);
        Assert.Equal("Missing project manifest properties under 'project': 'project.previousScanPath'.", Assert.IsType<InvalidDataException>(missing).Message);
        Assert.Equal("Duplicate project manifest property 'project.name'.", Assert.IsType<InvalidDataException>(repeated).Message);
        Assert.StartsWith("Project manifest is malformed", Assert.IsType<InvalidDataException>(malformed).Message);
        Assert.IsType<ArgumentException>(extension);
    }

    [Fact]
    public async Task ValidationReportsErrorsUnderManifestPaths()
    {
        var project = Sample();
        project.Name = " ";
        // "FR" differs from the first rendition's "fr" only in case, yet it is reported as
        // DUPLICATE_ID, so ids are compared without regard to case.
        project.Renditions[1].Id = "FR";
        project.Renditions[1].Locale = "";
        project.Expectations.DurationToleranceSeconds = double.PositiveInfinity;
        project.Expectations.VideoStreamCount = -1;
        project.Expectations.AudioQuality.SilenceThresholdDbFs = 3;
        project.Expectations.AudioQuality.MaxClippedSamplePercent = 101;
        project.Expectations.AudioQuality.LongSilenceSeconds = -1;
        // Each edit breaks one rule. The sample leaves the second rendition unconfirmed, and the
        // validator adds a warning for that property as well.
        project.Expectations.VoiceActivity.MinimumConfidence = 1.5;

        var issues = ProjectManifestValidator.Validate(project).Issues;

        // The issues follow the validator's property order, not the order of the edits above:
        // longSilenceSeconds is listed before maxClippedSamplePercent although it was set after
        // it.
        Assert.Equal(
            new[]
            {
                "Error name", "Error renditions[1].id", "Error renditions[1].locale", "Warning renditions[1].confirmed",
                "Error expectations.durationToleranceSeconds", "Error expectations.videoStreamCount",
                "Error expectations.audioQuality.silenceThresholdDbFs", "Error expectations.audioQuality.longSilenceSeconds",
                "Error expectations.audioQuality.maxClippedSamplePercent", "Error expectations.voiceActivity.minimumConfidence"
            },
            issues.Select(issue => $"{issue.Severity} {issue.Property}"));
        // Index 1 is the issue on the second rendition's id, right after the name error.
        Assert.Equal("DUPLICATE_ID", issues[1].Code);

        var path = Path.Combine(folder, "invalid.yaml");
        // Saving an invalid project succeeds; the refusal only happens when the file is loaded.
        await new ManifestSerializer().SaveProjectAsync(project, path, default);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ManifestSerializer().LoadProjectAsync(path, default));
        Assert.Contains("expectations.voiceActivity.minimumConfidence: Must be between 0 and 1.", error.Message);
        Assert.Contains("expectations.durationToleranceSeconds: Must be a finite number.", error.Message);
        // Only errors go into the load exception, so the confirmed warning does not block loading.
        Assert.DoesNotContain("confirmed", error.Message);
    }

    [Fact]
    public async Task BatchSummaryWithWrongTotalsIsNotSaved()
    {
        // The totals claim one completed project, while the only result is an input error, so the
        // totals and the results disagree.
        var document = new BatchScanSummaryDocument
        {
            StartedAtUtc = DateTimeOffset.UtcNow,
            CompletedAtUtc = DateTimeOffset.UtcNow,
            OutputRoot = folder,
            ProjectJobs = 1,
            AssetJobsPerProject = 1,
            Projects = [new BatchScanProjectResult { ProjectPath = "a.json", OutputPath = "a", Status = BatchScanProjectStatus.InputError, Error = "missing" }],
            Summary = new BatchScanTotals { ProjectCount = 1, CompletedCount = 1 }
        };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => BatchScanSummarySerializer.SaveAsync(document, folder));
        Assert.Equal("Batch scan summary totals do not match its project results.", error.Message);
        // No file, not even a partial one, is left in the output folder when the totals check
        // refuses the document.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task WatchStateWithUnknownPropertyIsRefused()
    {
        // Well-formed state apart from one extra "paused" property.
        await File.WriteAllTextAsync(
            Path.Combine(folder, WatchStateSerializer.FileName),
            "{\"schemaVersion\":1,\"engineVersion\":\"1.0.0\",\"entries\":[],\"paused\":true}");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => WatchStateSerializer.LoadAsync(folder));
        Assert.Equal("Watch state contains missing or unknown properties.", error.Message);
    }
}
