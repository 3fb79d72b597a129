/*
 * Tests the JSON-lines runtime log. Records written through the ambient RuntimeLog binding land in
 * segment files with one session id and a shared operation id. Tiny segment and retention limits
 * force rotation and pruning. A bounded queue drops overflow with a single warning, and a stream
 * that cannot be opened turns into a warning and a false flush. Warnings from the log are
 * collected in a list instead of failing the test.
 */
using System.Text.Json;
using RenditionProof.Core;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class RuntimeLogTests : IDisposable
{
    /// <summary>
    /// A unique directory per test instance; Dispose removes it only if the log created it.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rp-log-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> warnings = [];

    public void Dispose()
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// Segments are sorted by name with ordinal comparison, and the pruning test relies on that
    /// order matching write order.
    /// </summary>
    private string[] Segments() => Directory.GetFiles(directory, "*.jsonl").Order(StringComparer.Ordinal).ToArray();

    private static JsonElement[] Lines(string path) =>
        File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();

    [Fact]
    public async Task BoundLogWritesJsonLinesWithSessionAndOperation()
    {
        await using var log = new JsonlRuntimeLog(new RuntimeLogOptions { DirectoryPath = directory }, warnings.Add);
        // While bound, the static RuntimeLog calls write to this instance; disposing the binding
        // ends that.
        using (RuntimeLog.Bind(log))
        {
            // Begin writes run_started and End writes run_finished under the "scan" module. The
            // asset_probed record written between them shares their operation id.
            using (var operation = RuntimeLog.Begin("scan", "run"))
            {
                RuntimeLog.Write("scan", "asset_probed", "ok", count: 3);
                operation.End();
            }
            Assert.True(await RuntimeLog.FlushAsync());
        }

        var lines = Lines(Assert.Single(Segments()));
        Assert.Equal(["run_started", "asset_probed", "run_finished"], lines.Select(l => l.GetProperty("event").GetString()));
        Assert.All(lines, l => Assert.Equal("scan", l.GetProperty("module").GetString()));
        // All three lines carry one session id, 32 characters long.
        Assert.Single(lines.Select(l => l.GetProperty("sessionId").GetString()).Distinct(), id => id!.Length == 32);
        Assert.Equal(lines[0].GetProperty("operationId").GetString(), lines[1].GetProperty("operationId").GetString());
        Assert.Empty(warnings);
    }

    [Fact]
    public async Task SmallSegmentsRotateAndOldestArePrunedPastRetainedBytes()
    {
        // Every record is ~400 bytes, so each gets its own segment and about one older segment fits.
        await using (var log = new JsonlRuntimeLog(
            new RuntimeLogOptions { DirectoryPath = directory, SegmentBytes = 1, RetainedBytes = 600 }, warnings.Add))
        using (RuntimeLog.Bind(log))
        {
            // Pruning removes segments from the oldest end, so events 0 to 2 are gone by the time
            // the log is disposed.
            for (var i = 0; i < 5; i++) RuntimeLog.Write("test", "event_" + i);
            Assert.True(await log.FlushAsync());
        }

        var events = Segments().Select(path => Lines(path).Single().GetProperty("event").GetString());
        Assert.Equal(["event_3", "event_4"], events);
    }

    [Fact]
    public async Task FullQueueDropsRecordsAndWarnsOncePerRun()
    {
        // entered signals that the writer has reached OpenStream, and gate keeps it there so the
        // queue cannot drain.
        using var entered = new SemaphoreSlim(0);
        using var gate = new ManualResetEventSlim();
        var options = new RuntimeLogOptions
        {
            DirectoryPath = directory, QueueCapacity = 1,
            OpenStream = _ => { entered.Release(); gate.Wait(); return new MemoryStream(); }
        };
        await using var log = new JsonlRuntimeLog(options, warnings.Add);
        log.Write(Record("first"));
        await entered.WaitAsync(); // the writer holds the first record and waits on the gate
        for (var i = 0; i < 4; i++) log.Write(Record("more")); // one fills the queue, three are dropped

        // Three records are dropped but only one warning is raised.
        Assert.Equal("Runtime log queue is full; records are being dropped.", Assert.Single(warnings));
        // Releasing the writer lets the flush succeed, so dropped records alone do not make a
        // flush report failure.
        gate.Set();
        Assert.True(await log.FlushAsync());
    }

    [Fact]
    public async Task FailingStreamWarnsAndFlushReportsFailure()
    {
        // Every attempt to open a segment stream throws.
        var options = new RuntimeLogOptions { DirectoryPath = directory, OpenStream = _ => throw new IOException("disk gone") };
        await using var log = new JsonlRuntimeLog(options, warnings.Add);
        log.Write(Record("first"));
        log.Write(Record("second"));

        Assert.False(await log.FlushAsync());
        // Both records fail, yet a single warning is raised, and it names the exception type.
        Assert.Contains("IOException", Assert.Single(warnings));
    }

    private static RuntimeLogRecord Record(string name) => new() { Level = "info", Module = "test", Event = name };
}
