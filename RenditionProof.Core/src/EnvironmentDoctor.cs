/*
 * Runs workstation readiness checks and gathers them into a DoctorResult. The operating-system,
 * architecture and runtime checks are computed directly, then the FFprobe and FFmpeg inspections
 * start together and are awaited before their checks are added. A voice-activity check, which may
 * load a plugin, comes last. The whole run goes through RuntimeLog.ExecuteAsync, which gets both
 * tool commands and an outcome of "completed" or "blocked" taken from IsReady. Tool inspection
 * comes from an injectable delegate, with the provenance provider as the default.
 */
using System.Runtime.InteropServices;

namespace RenditionProof.Core;

/// <summary>Holds the results of the local environment readiness checks.</summary>
public sealed class DoctorResult
{
    public DoctorResult(IReadOnlyList<DoctorCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        Checks = checks;
    }

    public IReadOnlyList<DoctorCheck> Checks { get; }
    /// <summary>
    /// Only Fail blocks readiness; Warning and Skipped results do not, and an empty list counts as
    /// ready.
    /// </summary>
    public bool IsReady => Checks.All(static check => check.Status != DoctorCheckStatus.Fail);

    public int Count(DoctorCheckStatus status) => Checks.Count(check => check.Status == status);
}

/// <summary>Runs the local workstation diagnostics used by readiness checks and support bundles.</summary>
public sealed class EnvironmentDoctor
{
    /// <summary>
    /// A .NET 10 runtime below this patch level produces a warning rather than a failure.
    /// </summary>
    private static readonly Version MinimumPatchedDotNet10 = new(10, 0, 12);
    private readonly Func<string, CancellationToken, Task<ToolProvenanceRecord>> inspectTool;

    public EnvironmentDoctor() : this(ScanProvenanceProvider.InspectToolAsync) { }

    internal EnvironmentDoctor(Func<string, CancellationToken, Task<ToolProvenanceRecord>> inspectTool)
    {
        this.inspectTool = inspectTool ?? throw new ArgumentNullException(nameof(inspectTool));
    }

    /// <summary>
    /// Checks the selected FFprobe/FFmpeg commands together with the operating system, runtime,
    /// architecture, and the optional voice-activity plugin.
    /// </summary>
    public async Task<DoctorResult> CheckAsync(
        string ffprobeCommand,
        string ffmpegCommand,
        string applicationDirectory,
        string? voiceActivityPluginPath = null,
        string? voiceActivityModelPath = null,
        string? voiceActivityDetectorType = null,
        bool requireFfprobe = true,
        bool requireFfmpeg = true,
        bool requireVoiceActivity = false,
        CancellationToken cancellationToken = default) =>
        await RuntimeLog.ExecuteAsync("preflight", "environment_check", () => CheckCoreAsync(
            ffprobeCommand,
            ffmpegCommand,
            applicationDirectory,
            voiceActivityPluginPath,
            voiceActivityModelPath,
            voiceActivityDetectorType,
            requireFfprobe,
            requireFfmpeg,
            requireVoiceActivity,
            cancellationToken), new[] { ffprobeCommand, ffmpegCommand }, result => result.IsReady ? "completed" : "blocked")
            .ConfigureAwait(false);

    /// <summary>
    /// The result always holds six checks in a fixed order: OS, architecture, runtime, FFprobe,
    /// FFmpeg, voice activity; the exporter matches them by id.
    /// </summary>
    private async Task<DoctorResult> CheckCoreAsync(
        string ffprobeCommand,
        string ffmpegCommand,
        string applicationDirectory,
        string? voiceActivityPluginPath,
        string? voiceActivityModelPath,
        string? voiceActivityDetectorType,
        bool requireFfprobe,
        bool requireFfmpeg,
        bool requireVoiceActivity,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffprobeCommand);
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegCommand);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        // A plugin path without a model path, or the reverse, is rejected; the detector type may
        // be given alone.
        if (string.IsNullOrWhiteSpace(voiceActivityPluginPath) != string.IsNullOrWhiteSpace(voiceActivityModelPath))
        {
            throw new ArgumentException("Voice activity plugin and model paths must be supplied together.");
        }
        cancellationToken.ThrowIfCancellationRequested();

        var checks = new List<DoctorCheck>(3) { OperatingSystemCheck(), ArchitectureCheck(), RuntimeCheck() };
        // Both inspections start before anything is awaited so they run concurrently, and a tool
        // that is not required gets no task.
        Task<ToolProvenanceRecord>? ffprobeTask = requireFfprobe ? inspectTool(ffprobeCommand, cancellationToken) : null;
        Task<ToolProvenanceRecord>? ffmpegTask = requireFfmpeg ? inspectTool(ffmpegCommand, cancellationToken) : null;
        // A fault in either inspection is rethrown here and is not turned into a failed check.
        await Task.WhenAll(new[] { ffprobeTask, ffmpegTask }.Where(task => task is not null).Cast<Task>())
            .ConfigureAwait(false);
        // The null-forgiving await is only reached when the tool was required, which is exactly
        // when its task was created.
        checks.Add(requireFfprobe
            ? ToolCheck("RP.DOCTOR.FFPROBE", "FFprobe", await ffprobeTask!.ConfigureAwait(false))
            : SkippedToolCheck("RP.DOCTOR.FFPROBE", "FFprobe"));
        checks.Add(requireFfmpeg
            ? ToolCheck("RP.DOCTOR.FFMPEG", "FFmpeg", await ffmpegTask!.ConfigureAwait(false))
            : SkippedToolCheck("RP.DOCTOR.FFMPEG", "FFmpeg"));
        checks.Add(VoiceActivityCheck(
            applicationDirectory,
            voiceActivityPluginPath,
            voiceActivityModelPath,
            voiceActivityDetectorType,
            requireVoiceActivity));
        return new DoctorResult(checks);
    }

    private static DoctorCheck OperatingSystemCheck()
    {
        // Windows builds from 22000 up pass; any older Windows build or other operating system
        // fails.
        bool supported = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        return new DoctorCheck(
            "RP.DOCTOR.OS",
            "Operating system",
            supported ? DoctorCheckStatus.Pass : DoctorCheckStatus.Fail,
            supported
                ? "Windows 11-compatible build detected: " + RuntimeInformation.OSDescription + "."
                : "RenditionProof currently supports Windows 11 x64; detected " + RuntimeInformation.OSDescription + ".");
    }

    private static DoctorCheck ArchitectureCheck()
    {
        Architecture architecture = RuntimeInformation.ProcessArchitecture;
        // Only X64 passes; Arm64 or x86 processes fail.
        bool supported = architecture == Architecture.X64;
        return new DoctorCheck(
            "RP.DOCTOR.ARCHITECTURE",
            "Process architecture",
            supported ? DoctorCheckStatus.Pass : DoctorCheckStatus.Fail,
            supported
                ? "64-bit x64 process detected."
                : "RenditionProof requires an x64 process; detected " + architecture.ToString().ToLowerInvariant() + ".");
    }

    private static DoctorCheck RuntimeCheck()
    {
        Version version = Environment.Version;
        // 9.0.5 fails here, 10.0.11 reaches the warning below, and 10.0.12 or 11.0.0 passes.
        if (version.Major < 10)
        {
            return new DoctorCheck("RP.DOCTOR.DOTNET", ".NET runtime", DoctorCheckStatus.Fail,
                ".NET 10 or later is required; detected " + RuntimeInformation.FrameworkDescription + ".");
        }
        if (version.Major == 10 && version < MinimumPatchedDotNet10)
        {
            return new DoctorCheck("RP.DOCTOR.DOTNET", ".NET runtime", DoctorCheckStatus.Warning,
                "Detected " + RuntimeInformation.FrameworkDescription + "; production packages are pinned to patched .NET 10.0.12.");
        }
        return new DoctorCheck("RP.DOCTOR.DOTNET", ".NET runtime", DoctorCheckStatus.Pass,
            "Supported runtime detected: " + RuntimeInformation.FrameworkDescription + ".");
    }

    private static DoctorCheck ToolCheck(string id, string component, ToolProvenanceRecord tool)
    {
        // An error or a missing version fails the tool; the message falls back to "no version was
        // returned" when no error text exists.
        if (!string.IsNullOrWhiteSpace(tool.Error) || string.IsNullOrWhiteSpace(tool.Version))
        {
            return new DoctorCheck(id, component, DoctorCheckStatus.Fail,
                $"{component} is unavailable through '{tool.Command}': {tool.Error ?? "no version was returned"}");
        }
        // The resolved path is shown when known, otherwise the command as given.
        string location = string.IsNullOrWhiteSpace(tool.ResolvedPath) ? tool.Command : tool.ResolvedPath;
        return new DoctorCheck(id, component, DoctorCheckStatus.Pass, tool.Version + " (" + location + ").");
    }

    private static DoctorCheck SkippedToolCheck(string id, string component) =>
        new(id, component, DoctorCheckStatus.Skipped, component + " is not required by the current project configuration.");

    private static DoctorCheck VoiceActivityCheck(
        string applicationDirectory,
        string? pluginPath,
        string? modelPath,
        string? detectorType,
        bool required)
    {
        // An explicit plugin path loads that plugin and model; otherwise the bundled plugin in the
        // application directory is attempted, which can yield null.
        bool explicitPluginRequested = !string.IsNullOrWhiteSpace(pluginPath);
        try
        {
            using VoiceActivityPlugin? plugin = explicitPluginRequested
                ? VoiceActivityPlugin.Load(pluginPath!, modelPath!, detectorType)
                : VoiceActivityPlugin.TryLoadBundled(applicationDirectory);
            // A missing plugin fails only when voice activity is required and is otherwise
            // skipped.
            if (plugin is null)
            {
                return new DoctorCheck(
                    "RP.DOCTOR.VAD",
                    "Voice activity detector",
                    required ? DoctorCheckStatus.Fail : DoctorCheckStatus.Skipped,
                    required
                        ? "Voice activity is required, but the optional Silero VAD is not installed."
                        : "Optional Silero VAD is not installed; base deterministic checks remain available.");
            }
            // The plugin is disposed when this block ends, so the check is a load test and reports
            // the detector's runtime type name.
            return new DoctorCheck(
                "RP.DOCTOR.VAD",
                "Voice activity detector",
                DoctorCheckStatus.Pass,
                "Plugin loaded successfully: " + plugin.Detector.GetType().FullName + ".");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or BadImageFormatException or System.Reflection.ReflectionTypeLoadException or
            System.Reflection.TargetInvocationException or TypeLoadException)
        {
            // Only the listed load and I/O exceptions become a failed check, using the innermost
            // message; any other exception propagates.
            return new DoctorCheck(
                "RP.DOCTOR.VAD",
                "Voice activity detector",
                DoctorCheckStatus.Fail,
                "Voice activity components could not be loaded: " + exception.GetBaseException().Message);
        }
    }
}
