/*
 * Immutable record pairing a manifest path and output path with a nullable outcome and a message.
 */
namespace RenditionProof.Core;

public sealed record WatchIntakeEvent(string ManifestPath, string OutputPath, WatchIntakeOutcome? Outcome, string Message);
