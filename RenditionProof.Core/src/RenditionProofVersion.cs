namespace RenditionProof.Core;

/// <summary>
/// Three-part engine version stamped into reports, logs and saved documents.
/// </summary>
public static class RenditionProofVersion
{
    public const string Current = "1.0.0";
}
