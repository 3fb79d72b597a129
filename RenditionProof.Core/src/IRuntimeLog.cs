/*
 * Log sink that takes runtime records one at a time and flushes asynchronously, returning a
 * boolean.
 */
namespace RenditionProof.Core;

public interface IRuntimeLog
{
    void Write(RuntimeLogRecord record);

    Task<bool> FlushAsync();
}
