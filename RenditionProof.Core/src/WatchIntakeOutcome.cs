/*
 * Per-manifest watch outcome; InputError entries must carry an error message and the other
 * outcomes must not.
 */
namespace RenditionProof.Core;

public enum WatchIntakeOutcome
{
    Completed = 0,
    FindingsFailed = 1,
    InputError = 2
}
