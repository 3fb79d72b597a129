/*
 * Immutable request and result records for creating sessions and packages, plus a diagnostic
 * status record that fills in a default check list.
 */
using System.Collections.Generic;

namespace RenditionProof.Core;

public sealed record CreateSessionRequest(PacketManifest Manifest, string? SessionId = null);

public sealed record CreatePackageRequest(PacketManifest Manifest, object RequestBody, string RequestContentType, IReadOnlyList<RenditionPackageArtifact> Artifacts);

public sealed record CreatePackageResult(PacketManifest Manifest, string? PackageFile, string? ChecksumFile, string? ManifestFile, IReadOnlyList<string> PackageFiles);

public sealed record DiagnosticStatus(string Adapter, bool Available, string Message, IReadOnlyList<DiagnosticCheck>? Checks = null)
{
    /// <summary>
    /// A null or empty Checks argument becomes one check, with Id and Component set to the adapter
    /// name, Pass when Available and Fail otherwise, and carrying Message.
    /// </summary>
    public IReadOnlyList<DiagnosticCheck> Checks { get; init; } = Checks is null || Checks.Count == 0
        ? [new DiagnosticCheck(Adapter, Adapter, Available ? DoctorCheckStatus.Pass : DoctorCheckStatus.Fail, Message)]
        : Checks;
}

public sealed class PacketManifest;

public sealed class RenditionPackageArtifact;
