using System.ComponentModel;

namespace RenditionProof.Core;

/// <summary>
/// Decodes an asset's first audio stream to a 48 kHz 16-bit PCM WAVE proxy under the output
/// folder's cache, named by the asset's SHA-256; an existing proxy is reused as a cache hit. The
/// proxy is written to a temporary file first, so a failed or cancelled decode never leaves a
/// partial proxy that a later scan would take for a hit.
/// </summary>
public sealed class FfmpegAudioProxyGenerator(string outputDirectory, string ffmpegPath, TimeSpan? timeout = null) : IAudioProxyGenerator
{
    public async Task<AudioProxyResult> GenerateAsync(AssetRecord asset, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(asset.Sha256))
        {
            return new AudioProxyResult { Success = false, Error = "The asset has no SHA-256 to name its PCM proxy." };
        }
        var directory = Path.Combine(Path.GetFullPath(outputDirectory), ".renditionproof-cache");
        var proxyPath = Path.Combine(directory, asset.Sha256.ToLowerInvariant() + ".wav");
        if (File.Exists(proxyPath)) return new AudioProxyResult { Success = true, Path = proxyPath, CacheHit = true };

        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $"{asset.Sha256.ToLowerInvariant()}.{Guid.NewGuid():N}.tmp");
        try
        {
            var run = await ProcessRunner.RunAsync(
                ffmpegPath,
                ["-nostdin", "-v", "error", "-y", "-i", asset.FullPath, "-map", "0:a:0", "-vn", "-c:a", "pcm_s16le", "-ar", "48000", "-f", "wav", temporaryPath],
                timeout ?? TimeSpan.FromMinutes(10),
                64 * 1024,
                cancellationToken).ConfigureAwait(false);
            if (run.ExitCode != 0 || !File.Exists(temporaryPath))
            {
                var message = run.StandardError.Text.Trim();
                return new AudioProxyResult { Success = false, Error = message.Length > 0 ? message : $"ffmpeg exited with code {run.ExitCode}." };
            }
            File.Move(temporaryPath, proxyPath, overwrite: true);
            return new AudioProxyResult { Success = true, Path = proxyPath };
        }
        catch (Exception exception) when (exception is Win32Exception or TimeoutException)
        {
            return new AudioProxyResult { Success = false, Error = exception.Message };
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }
}
