namespace RenditionProof.Core;

/// <summary>
/// The tools a project's scan needs, so a preflight only blocks on what the scan will use.
/// </summary>
public sealed record ProjectToolRequirements(bool RequireFfprobe, bool RequireFfmpeg, bool RequireVoiceActivity);

public static class ProjectToolRequirementResolver
{
    /// <summary>
    /// FFprobe is always needed; FFmpeg only to decode audio proxies, which audio quality and
    /// voice activity checks both read; the voice activity plugin only when that check is on.
    /// </summary>
    public static ProjectToolRequirements Resolve(ProjectSpec project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var voiceActivity = project.Expectations.VoiceActivity.Enabled;
        return new ProjectToolRequirements(
            RequireFfprobe: true,
            RequireFfmpeg: project.Expectations.AudioQuality.Enabled || voiceActivity,
            RequireVoiceActivity: voiceActivity);
    }
}
