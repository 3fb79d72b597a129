namespace RenditionProof.Core;

/// <summary>
/// Tracks one scan's progress and refuses updates that go backwards or arrive after a terminal
/// stage, so a late report cannot overwrite the final state.
/// </summary>
public sealed class ScanProgressState
{
    private ScanProgress? current;

    public static string Label(ScanProgressStage stage) => stage switch
    {
        ScanProgressStage.Preflight => "Preflight",
        ScanProgressStage.Discovery => "Discovering",
        ScanProgressStage.Analysis => "Analyzing",
        ScanProgressStage.Publishing => "Publishing",
        ScanProgressStage.Cancelling => "Cancelling",
        ScanProgressStage.Completed => "Completed",
        ScanProgressStage.Failed => "Failed",
        ScanProgressStage.Cancelled => "Cancelled",
        ScanProgressStage.Blocked => "Blocked",
        _ => stage.ToString()
    };

    public static bool IsTerminal(ScanProgressStage stage) =>
        stage is ScanProgressStage.Completed or ScanProgressStage.Failed or ScanProgressStage.Cancelled or ScanProgressStage.Blocked;

    public bool TryApply(ScanProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        if (current is not null && (IsTerminal(current.Stage) || progress.Stage < current.Stage
            || (progress.Stage == current.Stage && progress.Completed < current.Completed)))
        {
            return false;
        }
        current = progress;
        return true;
    }
}
