namespace RenditionProof.Core;

/// <summary>
/// Two levels of project validation severity; Error is the stronger.
/// </summary>
public enum ProjectValidationSeverity
{
    Warning = 0,
    Error = 1
}
