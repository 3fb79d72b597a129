using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;

namespace RenditionProof.Core;

/// <summary>
/// Product runtime-log sink: records are stamped with one session id per instance and queued in a
/// bounded queue that one background writer drains into JSON-lines segment files. Write never
/// blocks and never throws; a full queue drops the record and warns once per run of drops. A failed
/// write warns once and stops the sink, after which FlushAsync returns false.
/// </summary>
public sealed class JsonlRuntimeLog : IRuntimeLog, IAsyncDisposable
{
    private const string SegmentPrefix = "renditionproof-";
    private const string SegmentExtension = ".jsonl";
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    private readonly RuntimeLogOptions options;
    private readonly Action<string>? onWarning;
    private readonly string sessionId = Guid.NewGuid().ToString("N");
    private readonly JsonSerializerOptions jsonOptions;
    private readonly Channel<Entry> queue;
    private readonly Task writer;
    private Stream? stream;
    private long activeBytes;
    private int segmentNumber;
    private volatile bool failed;
    private volatile bool disposed;
    private int dropping;

    public JsonlRuntimeLog(RuntimeLogOptions? options = null, Action<string>? onWarning = null)
    {
        this.options = options ?? new RuntimeLogOptions();
        this.onWarning = onWarning;
        jsonOptions = ManifestSerializer.CreateJsonOptions();
        jsonOptions.WriteIndented = false;
        queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(this.options.QueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        writer = Task.Run(RunAsync);
    }

    /// <summary>
    /// Queues the record without waiting. When the queue is full the record is dropped and one
    /// warning is raised until a record is accepted again. Ignored after disposal.
    /// </summary>
    public void Write(RuntimeLogRecord record)
    {
        if (disposed) return;
        if (queue.Writer.TryWrite(new Entry(record, null))) Volatile.Write(ref dropping, 0);
        else if (!disposed && Interlocked.Exchange(ref dropping, 1) == 0)
            onWarning?.Invoke("Runtime log queue is full; records are being dropped.");
    }

    /// <summary>
    /// Completes when every record queued before the call is written and flushed; false once any
    /// write has failed.
    /// </summary>
    public async Task<bool> FlushAsync()
    {
        var flushed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await queue.Writer.WriteAsync(new Entry(null, flushed)).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // After disposal began the writer drains what is left and closes the file.
            await writer.ConfigureAwait(false);
            return !failed;
        }
        return await flushed.Task.ConfigureAwait(false);
    }

    /// <summary>Stops accepting records, drains the queue and closes the active segment.</summary>
    public async ValueTask DisposeAsync()
    {
        disposed = true;
        queue.Writer.TryComplete();
        await writer.ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        await foreach (var entry in queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            if (entry.Record is { } record && !failed)
                await GuardAsync(() => WriteRecordAsync(record)).ConfigureAwait(false);
            if (entry.Flushed is { } flushed)
            {
                if (!failed && stream is { } current)
                    await GuardAsync(() => current.FlushAsync()).ConfigureAwait(false);
                flushed.TrySetResult(!failed);
            }
        }
        if (stream is { } last) await GuardAsync(() => last.DisposeAsync().AsTask()).ConfigureAwait(false);
        stream = null;
    }

    /// <summary>
    /// The background writer must outlive any fault, or pending flushes would never complete; the
    /// first fault warns with the exception type only and stops the sink.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failed = true;
            onWarning?.Invoke($"Runtime log could not be written ({exception.GetType().Name}); logging stopped.");
            try { stream?.Dispose(); } catch (Exception) { }
            stream = null;
        }
    }

    private async Task WriteRecordAsync(RuntimeLogRecord record)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(record with { SessionId = sessionId }, jsonOptions);
        // A line longer than a whole segment still goes into a fresh segment of its own.
        if (stream is null || (activeBytes > 0 && activeBytes + line.Length + 1 > options.SegmentBytes))
            await OpenSegmentAsync().ConfigureAwait(false);
        await stream!.WriteAsync(line).ConfigureAwait(false);
        await stream.WriteAsync(NewLine).ConfigureAwait(false);
        activeBytes += line.Length + 1;
    }

    private async Task OpenSegmentAsync()
    {
        if (stream is { } previous)
        {
            stream = null;
            await previous.DisposeAsync().ConfigureAwait(false);
        }
        Directory.CreateDirectory(options.DirectoryPath);
        // UTC timestamp plus a padded per-session counter, so names sort by time.
        var name = string.Create(CultureInfo.InvariantCulture,
            $"{SegmentPrefix}{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{++segmentNumber:D4}{SegmentExtension}");
        var path = Path.Combine(options.DirectoryPath, name);
        stream = options.OpenStream?.Invoke(path)
            ?? new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
        activeBytes = 0;
        Prune(name);
    }

    /// <summary>
    /// Keeps the newest segments up to RetainedBytes in total and deletes the rest and any older
    /// than RetentionAge; the active segment is never deleted. A segment that cannot be deleted
    /// (for example one another instance has open) is left for a later pass.
    /// </summary>
    private void Prune(string activeName)
    {
        var cutoff = DateTime.UtcNow - options.RetentionAge;
        long total = 0;
        var segments = new DirectoryInfo(options.DirectoryPath)
            .GetFiles(SegmentPrefix + "*" + SegmentExtension)
            .Where(file => file.Name != activeName)
            .OrderByDescending(file => file.Name, StringComparer.Ordinal);
        foreach (var segment in segments)
        {
            total += segment.Length;
            if (total <= options.RetainedBytes && segment.LastWriteTimeUtc >= cutoff) continue;
            try { segment.Delete(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private readonly record struct Entry(RuntimeLogRecord? Record, TaskCompletionSource<bool>? Flushed);
}
