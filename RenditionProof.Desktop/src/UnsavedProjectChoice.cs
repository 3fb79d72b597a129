namespace RenditionProof.Desktop;

/// <summary>
/// User's answer when the project has unsaved changes.
/// </summary>
public enum UnsavedProjectChoice
{
    Save,
    Discard,
    Cancel
}
