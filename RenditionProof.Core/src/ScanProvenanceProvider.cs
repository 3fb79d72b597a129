/*
 * Builds a provenance record for a scan by starting the FFprobe and FFmpeg inspections, hashing
 * the project's JSON serialized with the manifest options, and reading host and runtime details.
 * Each tool inspection resolves the command to a file, runs it with -version and keeps the first
 * output line. A missing file, a nonzero exit, or a process error of the caught kinds is written
 * into the record's Error field instead of being thrown. maxConcurrency decides whether the two
 * inspections overlap.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenditionProof.Core;

/// <summary>
/// Records where and how a scan ran: host, platform, runtime, a SHA-256 of the project
/// configuration, the rules with their versions, and the FFprobe and FFmpeg that were used.
/// </summary>
public sealed class ScanProvenanceProvider(
    string ffprobePath = "ffprobe",
    string ffmpegPath = "ffmpeg",
    TimeSpan? ffprobeTimeout = null,
    TimeSpan? ffmpegTimeout = null,
    int maxConcurrency = 1) : IScanProvenanceProvider
{
    /// <summary>
    /// Used when a tool timeout is null and by the public overload.
    /// </summary>
    private static readonly TimeSpan DefaultInspectionTimeout = TimeSpan.FromSeconds(30);

    public async Task<ScanProvenanceRecord> CaptureAsync(ProjectSpec project, IReadOnlyList<IScanRule> rules, CancellationToken cancellationToken)
    {
        // The two tools are inspected together unless the scan may run only one process at a time.
        var ffprobe = InspectToolAsync(ffprobePath, ffprobeTimeout ?? DefaultInspectionTimeout, cancellationToken);
        // When maxConcurrency is 1 or lower, including 0 or a negative value, FFprobe must finish
        // before FFmpeg starts. When it is higher, both run at the same time and are awaited in
        // the initializer below.
        if (maxConcurrency <= 1) await ffprobe.ConfigureAwait(false);
        var ffmpeg = InspectToolAsync(ffmpegPath, ffmpegTimeout ?? DefaultInspectionTimeout, cancellationToken);
        // The digest covers the exact bytes of this serialization, so it depends on both the
        // project values and the serializer options.
        var configuration = JsonSerializer.SerializeToUtf8Bytes(project, ManifestSerializer.CreateJsonOptions());
        return new ScanProvenanceRecord
        {
            HostApplication = Assembly.GetEntryAssembly()?.GetName().Name ?? "RenditionProof",
            OperatingSystem = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            FrameworkDescription = RuntimeInformation.FrameworkDescription,
            ConfigurationSha256 = Convert.ToHexString(SHA256.HashData(configuration)).ToLowerInvariant(),
            Ffprobe = await ffprobe.ConfigureAwait(false),
            Ffmpeg = await ffmpeg.ConfigureAwait(false),
            Rules = rules.Select(rule => new RuleProvenanceRecord { Id = rule.Id, Version = rule.Version }).ToList()
        };
    }

    public static Task<ToolProvenanceRecord> InspectToolAsync(string command, CancellationToken cancellationToken) =>
        InspectToolAsync(command, DefaultInspectionTimeout, cancellationToken);

    /// <summary>
    /// Resolves the command to a file (as given when it names a path, else through PATH) and keeps
    /// the first line that <c>-version</c> prints; any failure is kept as the record's Error.
    /// </summary>
    private static async Task<ToolProvenanceRecord> InspectToolAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // When the command cannot be resolved, no process is started and only Error is set.
        var record = new ToolProvenanceRecord { Command = command, ResolvedPath = Resolve(command) };
        if (record.ResolvedPath is null)
        {
            record.Error = $"'{command}' was not found.";
            return record;
        }
        try
        {
            var run = await ProcessRunner.RunAsync(record.ResolvedPath, ["-version"], timeout, 16 * 1024, cancellationToken).ConfigureAwait(false);
            // Splitting on '\n' with TrimEntries also removes a trailing '\r'. RemoveEmptyEntries
            // skips blank lines, so the first non-blank line is kept.
            var firstLine = run.StandardOutput.Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // When the exit code is nonzero or the output is empty, Version stays unset.
            if (run.ExitCode != 0 || firstLine is null) record.Error = $"'{command} -version' exited with code {run.ExitCode}.";
            else record.Version = firstLine;
        }
        catch (Exception exception) when (exception is Win32Exception or TimeoutException or InvalidOperationException)
        {
            // The filter does not match OperationCanceledException, so a cancellation still
            // propagates to the caller.
            record.Error = exception.Message;
        }
        return record;
    }

    private static string? Resolve(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // A command that contains a separator is used as a path. A relative path resolves against
        // the current directory, and GetFullPath makes it absolute.
        if (Path.IsPathRooted(command) || command.Contains(Path.DirectorySeparatorChar) || command.Contains(Path.AltDirectorySeparatorChar))
        {
            return File.Exists(command) ? Path.GetFullPath(command) : null;
        }
        // On Windows, a name without an extension is tried with each PATHEXT entry in order, or
        // with ".EXE" when PATHEXT is unset. For example, "ffprobe" becomes "ffprobe.COM", then
        // "ffprobe.EXE" in each directory. Elsewhere, the name is tried unchanged.
        var extensions = OperatingSystem.IsWindows() && !Path.HasExtension(command)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [string.Empty];
        // Directories are searched in PATH order with surrounding quotes trimmed, and the first
        // existing file wins.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => extensions.Select(extension => Path.Combine(directory.Trim('"'), command + extension)))
            .FirstOrDefault(File.Exists);
    }
}
