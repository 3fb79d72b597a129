namespace RenditionProof.Desktop;

/// <summary>
/// User's answer when a draft is found at startup.
/// </summary>
public enum ProjectDraftRecoveryChoice
{
    Recover,
    Discard,
    Later
}
