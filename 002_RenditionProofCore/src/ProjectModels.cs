namespace RenditionProof.Core;

/// <summary>
/// Members ascend in severity as 0, 1, 2, so numeric comparison ranks issues.
/// </summary>
public enum ProjectValidationSeverity
{
    Info,
    Warning,
    Error
}

public sealed record ProjectValidationIssue(
    string Code,
    ProjectValidationSeverity Severity,
    string Property,
    string Message);
