/*
 * Checks that the bundled voice-activity plugin finds speech in generated WAV files and that the
 * voice rules report on the result, and that plugin loading fails in distinct ways for bad inputs.
 * Files are written by WriteWave into a temporary folder, each is analysed through the plugin's
 * detector into an AssetRecord, and the records are evaluated through a ScanContext. Each test
 * deletes its temporary folder in a finally block.
 */
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class VoiceActivityTests
{
    /// <summary>
    /// Folder under the test output directory where the bundled plugin and model files are
    /// expected.
    /// </summary>
    private static readonly string BundledFolder = Path.Combine(AppContext.BaseDirectory, VoiceActivityPlugin.BundledFolderName);

    [Fact]
    public async Task StandInPluginFindsSpeechAndTheRulesReportTheOffset()
    {
        var folder = Directory.CreateTempSubdirectory("rp-voice-").FullName;
        try
        {
            using var plugin = VoiceActivityPlugin.TryLoadBundled(AppContext.BaseDirectory);
            Assert.NotNull(plugin);
            // Local function capturing the plugin and folder; bursts start at 1 + 2·index + shift
            // seconds, so master has bursts at 1, 3, 5 and 7 s and "fr" at 1.6, 3.6, 5.6 and 7.6
            // s.
            async Task<AssetRecord> Analyze(string sourceId, double shift, int bursts)
            {
                var path = Path.Combine(folder, sourceId + ".wav");
                WriteWave(path, Enumerable.Range(0, bursts).Select(index => 1 + 2 * index + shift));
                return new AssetRecord
                {
                    SourceId = sourceId, IsMaster = sourceId == "master", Kind = AssetKind.Audio, FullPath = path,
                    VoiceActivity = await plugin.Detector.AnalyzeAsync(path, CancellationToken.None)
                };
            }
            var master = await Analyze("master", 0, 4);
            var rendition = await Analyze("fr", 0.6, 4);
            // Zero bursts leaves every sample at zero, giving a file with no speech.
            var silent = await Analyze("silent", 0, 0);
            var project = new ProjectSpec
            {
                Master = new InputSpec { Kind = InputKind.Audio },
                Renditions = [new RenditionSpec { Id = "fr", Kind = InputKind.Audio, Locale = "fr-FR", Confirmed = true }],
                Expectations = new ProjectExpectations { VoiceActivity = new VoiceActivityExpectations { Enabled = true } }
            };
            // The silent asset is left out here so the health rule sees only assets with speech.
            var context = new ScanContext(project, [master, rendition], null, CancellationToken.None);

            Assert.Equal(4, master.VoiceActivity!.Segments.Count);
            // Both assets have speech, so the health rule yields no findings.
            Assert.Empty(new VoiceActivityHealthRule().Evaluate(context));
            // Every "fr" burst is 0.6 s later than its master burst, a constant shift the
            // comparison rule reports as a global offset.
            Assert.Contains(new VoiceTimelineComparisonRule().Evaluate(context), finding => finding.RuleId == "RP.VAD.GLOBAL_OFFSET");
            // The with expression copies the context with only the silent asset, which must
            // produce exactly one health finding.
            var silentFinding = Assert.Single(new VoiceActivityHealthRule().Evaluate(context with { Assets = [silent] }));
            Assert.Contains("No high-confidence speech", silentFinding.Message);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PluginLoadingReportsMissingFilesAndUnknownTypes()
    {
        var folder = Directory.CreateTempSubdirectory("rp-voice-").FullName;
        try
        {
            var pluginPath = Path.Combine(BundledFolder, VoiceActivityPlugin.BundledPluginFileName);
            var modelPath = Path.Combine(BundledFolder, VoiceActivityPlugin.BundledModelFileName);
            // An empty folder has no bundled files, so TryLoadBundled returns null instead of
            // throwing.
            Assert.Null(VoiceActivityPlugin.TryLoadBundled(folder));
            Assert.Throws<FileNotFoundException>(() => VoiceActivityPlugin.Load(pluginPath, Path.Combine(folder, "none.model"), null));
            // Valid plugin and model paths, but a detector type name the plugin does not contain.
            Assert.Throws<InvalidDataException>(() => VoiceActivityPlugin.Load(pluginPath, modelPath, "NoSuchDetector"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Writes 10 s of 16 kHz mono 16-bit PCM: silence with a 0.8 s 440 Hz tone at each start time.
    /// </summary>
    private static void WriteWave(string path, IEnumerable<double> burstStarts)
    {
        const int Rate = 16_000;
        var samples = new short[Rate * 10];
        foreach (var start in burstStarts)
        {
            // A burst at 1.6 s covers samples 25600 to 38399; the latest burst ends at 8.4 s,
            // inside the 160000-sample buffer.
            for (var index = (int)(start * Rate); index < (int)((start + 0.8) * Rate); index++)
            {
                // The phase uses the absolute sample index; an amplitude of 16000 is about half of
                // full 16-bit scale.
                samples[index] = (short)(16_000 * Math.Sin(2 * Math.PI * 440 * index / Rate));
            }
        }
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // RIFF chunk size is the 36 header bytes after this field plus the data: 36 + 320000
        // bytes.
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        // Byte rate is 16000 samples × 2 bytes for 16-bit mono; the block align written next is 2.
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (var sample in samples) writer.Write(sample);
    }
}
