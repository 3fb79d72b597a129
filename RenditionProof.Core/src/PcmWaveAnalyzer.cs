/*
 * Reads a RIFF/WAVE file of interleaved 16-bit PCM and measures its peak level, clipping,
 * per-channel RMS, channel balance and silence spans. ReadLayout walks the chunks to find the
 * format fields and the data chunk. AnalyzeAsync then seeks to the data and streams it through a
 * 64 KiB buffer in whole frames, collecting totals in local variables shared by two local
 * functions. Silence is judged per 10 ms window of mean power against the expected threshold, and
 * frame counts are turned into seconds at the end.
 */
using System.Buffers.Binary;

namespace RenditionProof.Core;

/// <summary>
/// Measures signed 16-bit PCM proxies and records the compact statistics used by
/// the audio quality checks.
/// </summary>
public sealed class PcmWaveAnalyzer : IPcmAudioAnalyzer
{
    /// <summary>
    /// Floor returned for zero or very small amplitudes, so a silent channel reports -120 dBFS
    /// rather than negative infinity.
    /// </summary>
    private const double MinimumDbFs = -120.0;
    private const int AnalysisWindowMilliseconds = 10;

    public async Task<AudioAnalysisRecord> AnalyzeAsync(string pcmWavePath, AudioQualityExpectations expectations, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(pcmWavePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var layout = ReadLayout(stream, pcmWavePath);
        stream.Position = layout.DataOffset;

        // At 48000 Hz this gives 480 frames per window; rates below 100 Hz would give 0, so Max
        // keeps the window at least one frame.
        var windowFrameTarget = Math.Max(1, layout.SampleRate * AnalysisWindowMilliseconds / 1000);
        // A threshold of -0.1 dBFS gives 32767 × 0.98855 ≈ 32391.9, rounded up to 32392; any
        // sample magnitude at or above that counts as clipped.
        var clippingMagnitude = (int)Math.Ceiling(short.MaxValue * DbToAmplitude(expectations.ClippingThresholdDbFs));
        // Squared because it is compared with a window's mean square normalized to full scale; -60
        // dBFS becomes 1e-6.
        var silenceSquaredThreshold = Math.Pow(DbToAmplitude(expectations.SilenceThresholdDbFs), 2d);

        var channelSquares = new double[layout.Channels];
        long frames = 0;
        long clippedSamples = 0;
        var peakMagnitude = 0;
        double windowSquares = 0;
        var windowFrames = 0;
        long currentSilentFrames = 0;
        long maximumSilentFrames = 0;
        long leadingSilentFrames = 0;
        var heardSignal = false;

        // A quiet window extends the current silent run and may raise the longest run. The first
        // loud window fixes the leading silence as the run before it, and every loud window ends
        // the run. Accumulators are reset either way, so the final partial window must be closed
        // separately.
        void CloseWindow()
        {
            if (windowFrames == 0) return;
            var windowMeanSquare = windowSquares / windowFrames;
            if (windowMeanSquare <= silenceSquaredThreshold)
            {
                currentSilentFrames += windowFrames;
                maximumSilentFrames = Math.Max(maximumSilentFrames, currentSilentFrames);
            }
            else
            {
                if (!heardSignal)
                {
                    leadingSilentFrames = currentSilentFrames;
                    heardSignal = true;
                }
                currentSilentFrames = 0;
            }
            windowFrames = 0;
            windowSquares = 0;
        }

        void ProcessBytes(ReadOnlySpan<byte> bytes)
        {
            // The caller passes only whole frames, so each channel slice stays in bounds.
            for (var offset = 0; offset < bytes.Length; offset += layout.BlockAlign)
            {
                double frameMeanSquare = 0;
                for (var channel = 0; channel < layout.Channels; channel++)
                {
                    var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset + channel * sizeof(short), sizeof(short)));
                    // Math.Abs(short.MinValue) would throw OverflowException, so -32768 is mapped
                    // to 32768 directly.
                    var magnitude = sample == short.MinValue ? 32_768 : Math.Abs(sample);
                    peakMagnitude = Math.Max(peakMagnitude, magnitude);
                    if (magnitude >= clippingMagnitude) clippedSamples++;
                    var square = (double)sample * sample;
                    channelSquares[channel] += square;
                    // Normalized by full scale squared so the window mean can be compared straight
                    // with silenceSquaredThreshold.
                    frameMeanSquare += square / (short.MaxValue * short.MaxValue);
                }
                frames++;
                windowFrames++;
                // Dividing by the channel count makes the window value a mean square per sample
                // rather than a sum over channels.
                windowSquares += frameMeanSquare / layout.Channels;
                if (windowFrames >= windowFrameTarget) CloseWindow();
            }
        }

        var buffer = new byte[65_536];
        var buffered = 0;
        var remaining = layout.DataLength;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Fills only the space after bytes carried over from the last pass, and never reads
            // past the data chunk.
            var toRead = (int)Math.Min(buffer.Length - buffered, remaining);
            var read = await stream.ReadAsync(buffer.AsMemory(buffered, toRead), cancellationToken).ConfigureAwait(false);
            if (read == 0) throw new InvalidDataException($"PCM data ended unexpectedly: {pcmWavePath}");
            buffered += read;
            remaining -= read;
            // With stereo (BlockAlign 4) and 65535 bytes buffered, 65532 are processed and the 3
            // leftover bytes move to the front for the next read.
            var usable = buffered - buffered % layout.BlockAlign;
            ProcessBytes(buffer.AsSpan(0, usable));
            buffered -= usable;
            if (buffered > 0) Buffer.BlockCopy(buffer, usable, buffer, 0, buffered);
        }
        // Bytes left here form a partial frame at the end of the data chunk.
        if (buffered != 0) throw new InvalidDataException($"PCM data is not aligned to complete sample frames: {pcmWavePath}");

        // Flushes the last window, which is usually shorter than windowFrameTarget.
        CloseWindow();
        if (frames == 0) throw new InvalidDataException($"PCM proxy contains no audio frames: {pcmWavePath}");

        // A silent run still open after the last window is the trailing silence.
        var trailingSilentFrames = currentSilentFrames;
        // No loud window was ever seen, so the whole file counts as head, tail and longest
        // silence.
        if (!heardSignal)
        {
            leadingSilentFrames = frames;
            trailingSilentFrames = frames;
            maximumSilentFrames = frames;
        }
        // Each channel's RMS over all frames, scaled to full scale and converted to dBFS.
        var rmsDbFs = channelSquares.Select(sum => AmplitudeToDb(Math.Sqrt(sum / frames) / short.MaxValue)).ToList();
        return new AudioAnalysisRecord
        {
            SampleRate = layout.SampleRate,
            Channels = layout.Channels,
            Frames = frames,
            DurationSeconds = frames / (double)layout.SampleRate,
            PeakDbFs = AmplitudeToDb(peakMagnitude / (double)short.MaxValue),
            ClippedSampleCount = clippedSamples,
            ClippedSamplePercent = 100.0 * clippedSamples / (frames * layout.Channels),
            MaxSilenceSeconds = maximumSilentFrames / (double)layout.SampleRate,
            HeadSilenceSeconds = leadingSilentFrames / (double)layout.SampleRate,
            TailSilenceSeconds = trailingSilentFrames / (double)layout.SampleRate,
            ChannelRmsDbFs = rmsDbFs,
            ChannelBalanceDb = rmsDbFs.Count < 2 ? 0 : rmsDbFs.Max() - rmsDbFs.Min(),
            ProxyPath = Path.GetFullPath(pcmWavePath)
        };
    }

    internal static WaveLayout ReadLayout(Stream stream, string path)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        // The RIFF size must cover at least the four-byte form type that follows it.
        if (ReadFourCc(reader) != "RIFF" || reader.ReadUInt32() < 4 || ReadFourCc(reader) != "WAVE")
        {
            throw new InvalidDataException($"Not a RIFF/WAVE PCM proxy: {path}");
        }

        ushort audioFormat = 0, channels = 0, blockAlign = 0, bitsPerSample = 0;
        int sampleRate = 0;
        long dataOffset = -1, dataLength = 0;
        // Each chunk needs an 8-byte header (id and length); trailing bytes shorter than that are
        // ignored.
        while (stream.Position + 8 <= stream.Length)
        {
            var chunkId = ReadFourCc(reader);
            var chunkLength = reader.ReadUInt32();
            // RIFF chunks with an odd length carry one pad byte; checked arithmetic turns an
            // overflow into an OverflowException.
            var chunkEnd = checked(stream.Position + chunkLength + (chunkLength & 1U));
            // One byte past the end is tolerated so that a final odd chunk missing its pad byte
            // still parses. A data chunk is clamped below instead, so a truncated file still reads.
            if (chunkEnd > stream.Length + 1 && chunkId != "data")
            {
                throw new InvalidDataException($"Invalid WAVE chunk length in: {path}");
            }
            if (chunkId == "fmt ")
            {
                if (chunkLength < 16) throw new InvalidDataException($"Invalid WAVE format chunk in: {path}");
                // The whole chunk is read so that extension fields beyond the basic 16 bytes can
                // be inspected.
                var format = reader.ReadBytes(checked((int)chunkLength));
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(0, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(format.AsSpan(4, 4));
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(12, 2));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(14, 2));
                // For WAVE_FORMAT_EXTENSIBLE, the first two bytes of the sub-format GUID at offset
                // 24 hold the real format code.
                if (audioFormat == 0xFFFE && format.Length >= 40)
                {
                    audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(format.AsSpan(24, 2));
                }
            }
            else if (chunkId == "data")
            {
                // If several data chunks appear, the last one read wins; its length is clamped to
                // the bytes actually present.
                dataOffset = stream.Position;
                dataLength = Math.Min(chunkLength, stream.Length - stream.Position);
            }
            // Clamping keeps the position at or before the end, so the loop condition ends the
            // walk.
            stream.Position = Math.Min(chunkEnd, stream.Length);
        }

        const ushort WaveFormatPcm = 1;
        if (audioFormat != WaveFormatPcm
            || channels == 0
            || sampleRate <= 0
            || bitsPerSample != 16
            || blockAlign != channels * sizeof(short)
            || dataOffset < 0)
        {
            throw new InvalidDataException($"Only interleaved 16-bit PCM WAVE proxies are supported: {path}");
        }
        return new WaveLayout(sampleRate, channels, blockAlign, dataOffset, dataLength);
    }

    private static string ReadFourCc(BinaryReader reader)
    {
        var bytes = reader.ReadBytes(4);
        // A short read yields a value that matches none of the expected chunk ids, so the checks
        // above reject it.
        return bytes.Length == 4 ? System.Text.Encoding.ASCII.GetString(bytes) : string.Empty;
    }

    private static double DbToAmplitude(double dbFs) => Math.Pow(10, dbFs / 20);

    /// <summary>
    /// Values below -120 dBFS, including zero or negative amplitudes, are reported as -120.
    /// </summary>
    private static double AmplitudeToDb(double amplitude) =>
        amplitude <= 0 ? MinimumDbFs : Math.Max(MinimumDbFs, 20 * Math.Log10(amplitude));

    /// <summary>
    /// DataOffset is the absolute stream position of the first sample byte, and DataLength is the
    /// number of data bytes available.
    /// </summary>
    internal sealed record WaveLayout(int SampleRate, int Channels, int BlockAlign, long DataOffset, long DataLength);
}
