/*
 * Groups an output path, its size in bytes, a Sha256 string and the bundle document into one
 * immutable value.
 */
using System.Text.Json;

namespace RenditionProof.Core;

public sealed record DiagnosticBundleResult(string OutputPath, long SizeBytes, string Sha256, DiagnosticBundleDocument Document);
