using System.Diagnostics;
using Xunit;
using RenditionProof.Core;

namespace RenditionProof.Core.Tests;

/// <summary>
/// A temporary folder for one test, with media made by FFmpeg's lavfi sources.
/// </summary>
internal sealed class TestMedia : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("renditionproof-").FullName;

    public string PathOf(string relative)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    /// <summary>A small video with a tone, of the given length in seconds.</summary>
    public string Video(string relative, int seconds) => Ffmpeg(relative,
        $"-f lavfi -i testsrc=size=160x120:rate=25:duration={seconds} -f lavfi -i sine=frequency=440:duration={seconds} -c:v mpeg4 -c:a aac -shortest");

    /// <summary>16-bit stereo WAVE from a lavfi audio source, e.g. "anullsrc" or "sine=frequency=440".</summary>
    public string Audio(string relative, string source, int seconds, string filter = "anull") => Ffmpeg(relative,
        $"-f lavfi -i {source} -t {seconds} -af {filter} -ac 2 -ar 48000 -c:a pcm_s16le");

    private string Ffmpeg(string relative, string arguments)
    {
        var path = PathOf(relative);
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -v error -y {arguments} \"{path}\"") { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    public static ProjectSpec Project(string masterPath, InputKind kind, params RenditionSpec[] renditions) => new()
    {
        Name = "Test project",
        Master = new InputSpec { Path = masterPath, Kind = kind },
        Renditions = [.. renditions]
    };

    public static RenditionSpec Rendition(string id, string path, InputKind kind) =>
        new() { Id = id, Locale = id, Path = path, Kind = kind, Confirmed = true };

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
