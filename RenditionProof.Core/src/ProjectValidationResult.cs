/*
 * Collects validation issues and derives validity and per-severity counts from them on each
 * access.
 */
namespace RenditionProof.Core;

public sealed class ProjectValidationResult
{
    public ProjectValidationResult(IReadOnlyList<ProjectValidationIssue> issues)
    {
        Issues = issues;
    }

    public IReadOnlyList<ProjectValidationIssue> Issues { get; }

    /// <summary>
    /// Warnings never affect validity, and an empty list counts as valid.
    /// </summary>
    public bool IsValid => Issues.All(issue => issue.Severity != ProjectValidationSeverity.Error);

    public int ErrorCount => Issues.Count(issue => issue.Severity == ProjectValidationSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == ProjectValidationSeverity.Warning);
}
