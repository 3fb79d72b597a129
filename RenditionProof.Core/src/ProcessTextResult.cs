/*
 * Pairs processed text with a flag recording whether it was truncated.
 */
namespace RenditionProof.Core;

internal sealed record ProcessTextResult(string Text, bool Truncated);
