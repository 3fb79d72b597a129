/*
 * Immutable record of a manifest file's path, SHA-256 text, byte size and last write time; equal
 * fields mean equal snapshots.
 */
namespace RenditionProof.Core;

public sealed record WatchManifestSnapshot(string Path, string Sha256, long SizeBytes, DateTimeOffset LastWriteTimeUtc);
