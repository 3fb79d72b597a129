using System.Security;

namespace RenditionProof.Core;

public sealed record SubtitleCue(
    int Index,
    int LineNumber,
    double StartSeconds,
    double EndSeconds);

/// <summary>
/// CueIndex is null when the issue belongs to no single cue.
/// </summary>
public sealed record SubtitleParseIssue(
    string Code,
    int LineNumber,
    int? CueIndex,
    string Message);

public sealed record SubtitleParseResult(
    IReadOnlyList<SubtitleCue> Cues,
    IReadOnlyList<SubtitleParseIssue> Issues,
    bool EvidenceAvailable);
