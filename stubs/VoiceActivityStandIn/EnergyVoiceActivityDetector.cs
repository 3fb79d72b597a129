// Stand-in for the optional model-backed (neural) voice activity detector, which can't be had here.
// It marks loud windows as speech by their level alone, so it finds any sound, not only voices.

using System.Buffers.Binary;
using System.Globalization;
using RenditionProof.Core;

namespace RenditionProof.VoiceActivity;

/// <summary>
/// Measures the RMS level of short windows of a 16-bit PCM WAVE proxy over all channels, marks as
/// speech the windows above the threshold held in the model file, and merges speech windows
/// separated by short gaps into segments. A segment's confidence is the mean, over its speech
/// windows, of 1 - threshold amplitude / window amplitude: 0 at the threshold, 0.5 at 6 dB above it.
/// </summary>
public sealed class EnergyVoiceActivityDetector : IVoiceActivityDetector
{
    private const string ModelVersion = "energy-stand-in-1";
    private const double MaximumGapSeconds = 0.2;

    private readonly double _thresholdAmplitude;
    private readonly int _windowMilliseconds = 30;

    /// <summary>
    /// Reads the model file's <c>key=value</c> lines: <c>threshold-dbfs</c> (required) and
    /// <c>window-ms</c> (optional, 30 by default).
    /// </summary>
    public EnergyVoiceActivityDetector(string modelPath)
    {
        double? threshold = null;
        foreach (var line in File.ReadAllLines(modelPath))
        {
            var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;
            if (parts[0] == "threshold-dbfs") threshold = double.Parse(parts[1], CultureInfo.InvariantCulture);
            else if (parts[0] == "window-ms") _windowMilliseconds = int.Parse(parts[1], CultureInfo.InvariantCulture);
        }
        if (threshold is not (< 0 and > -120) || _windowMilliseconds <= 0)
        {
            throw new InvalidDataException($"Voice activity model needs threshold-dbfs between -120 and 0 and a positive window-ms: {modelPath}");
        }
        _thresholdAmplitude = Math.Pow(10, threshold.Value / 20);
    }

    public async Task<VoiceActivityResult> AnalyzeAsync(string pcmPath, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var (sampleRate, channels, dataLength) = ReadHeader(stream, pcmPath);
        var frameBytes = channels * sizeof(short);
        var windowFrames = Math.Max(1, sampleRate * _windowMilliseconds / 1000);
        var buffer = new byte[windowFrames * frameBytes];
        var segments = new List<VoiceActivitySegment>();
        double start = 0, end = 0, confidenceSum = 0;
        var speechWindows = 0;
        long frame = 0;
        var remaining = dataLength - dataLength % frameBytes;
        while (remaining > 0)
        {
            var read = await stream.ReadAtLeastAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), (int)Math.Min(buffer.Length, remaining), false, cancellationToken).ConfigureAwait(false);
            read -= read % frameBytes;
            if (read == 0) break;
            remaining -= read;
            double squares = 0;
            for (var offset = 0; offset < read; offset += sizeof(short))
            {
                double sample = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(offset, sizeof(short))) / 32_767d;
                squares += sample * sample;
            }
            var windowStart = frame / (double)sampleRate;
            frame += read / frameBytes;
            var amplitude = Math.Sqrt(squares / (read / sizeof(short)));
            if (amplitude <= _thresholdAmplitude) continue;
            var confidence = Math.Min(1, 1 - _thresholdAmplitude / amplitude);
            if (speechWindows > 0 && windowStart - end > MaximumGapSeconds)
            {
                segments.Add(new VoiceActivitySegment(start, end, confidenceSum / speechWindows));
                speechWindows = 0;
            }
            if (speechWindows == 0)
            {
                start = windowStart;
                confidenceSum = 0;
            }
            end = frame / (double)sampleRate;
            confidenceSum += confidence;
            speechWindows++;
        }
        if (speechWindows > 0) segments.Add(new VoiceActivitySegment(start, end, confidenceSum / speechWindows));
        return new VoiceActivityResult { ModelVersion = ModelVersion, Segments = segments };
    }

    /// <summary>
    /// Reads the RIFF chunks up to the data chunk and leaves the stream at its first sample. Only
    /// 16-bit integer PCM is accepted.
    /// </summary>
    private static (int SampleRate, int Channels, long DataLength) ReadHeader(Stream stream, string path)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        if (FourCc(reader) != "RIFF" || reader.ReadUInt32() < 4 || FourCc(reader) != "WAVE")
        {
            throw new InvalidDataException($"Not a RIFF/WAVE file: {path}");
        }
        int sampleRate = 0, channels = 0, format = 0, bits = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            var id = FourCc(reader);
            long length = reader.ReadUInt32();
            if (id == "data")
            {
                if (format != 1 || bits != 16 || channels == 0 || sampleRate <= 0)
                {
                    throw new InvalidDataException($"Only 16-bit PCM WAVE files are supported: {path}");
                }
                return (sampleRate, channels, Math.Min(length, stream.Length - stream.Position));
            }
            var next = stream.Position + length + (length & 1);
            if (id == "fmt " && length >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadBytes(6);
                bits = reader.ReadUInt16();
                // WAVE_FORMAT_EXTENSIBLE (FFmpeg writes it for more than two channels) carries
                // the real format code at the start of its subformat GUID.
                if (format == 0xFFFE && length >= 40)
                {
                    reader.ReadBytes(8);
                    format = reader.ReadUInt16();
                }
            }
            stream.Position = next;
        }
        throw new InvalidDataException($"WAVE file has no data chunk: {path}");
    }

    private static string FourCc(BinaryReader reader) => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
}
