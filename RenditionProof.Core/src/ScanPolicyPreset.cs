namespace RenditionProof.Core;
/// <summary>
/// Represents a builtin scan policy preset available to users.
/// </summary>
/// <param name="Id">The unique preset ID used to resolve the preset.</param>
/// <param name="Name">The display name shown in the UI.</param>
/// <param name="Description">The human-readable policy description.</param>
public sealed record ScanPolicyPreset(string Id, string Name, string Description);
