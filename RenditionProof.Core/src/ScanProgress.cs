/*
 * Immutable scan progress snapshot that renders a stage-labelled display string.
 */
namespace RenditionProof.Core;

public sealed record ScanProgress(
    int Completed,
    int Total,
    string Message,
    ScanProgressStage Stage = ScanProgressStage.Analysis)
{
    /// <summary>
    /// A Total of zero or less drops the Completed/Total count from the text.
    /// </summary>
    public string DisplayText => Total <= 0
        ? $"{ScanProgressState.Label(Stage)}: {Message}"
        : $"{ScanProgressState.Label(Stage)}: {Completed}/{Total} {Message}";
}
