/*
 * Provides an ambient log scope that follows async flows: Bind installs a sink in an AsyncLocal
 * context, Begin opens nested operations that each get a fresh id and record their parent's id,
 * and Write stamps every record with the current ids. ExecuteAsync wraps an awaited action in an
 * operation and reports completed, cancelled or failed before rethrowing. Exceptions are reduced
 * to type, codes, a curated message and a stack capped at 8192 characters. Each scope restores the
 * context it saw when created, so scopes must be disposed in reverse order of creation.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RenditionProof.Core;

/// <summary>
/// Ambient runtime-log scope for one user/agent journey. Callers log only after
/// computing an already-safe summary value; this API deliberately does not accept
/// arbitrary objects or exceptions from which third-party messages could leak.
/// </summary>
public static class RuntimeLog
{
    /// <summary>
    /// Null here means no binding, and then Write and FlushAsync fall back to the Null sink, which
    /// discards records.
    /// </summary>
    private static readonly AsyncLocal<Context?> Ambient = new();
    private static readonly IRuntimeLog Null = new NullRuntimeLog();

    /// <summary>Binds a sink to the current asynchronous operations.</summary>
    public static IDisposable Bind(IRuntimeLog sink) => new Binding(sink ?? Null);

    /// <summary>Adopts the product recorder only when no CLI/test recorder is active.</summary>
    public static IDisposable BindIfAbsent(IRuntimeLog sink) =>
        Ambient.Value is null ? Bind(sink) : new UnchangedBinding();

    /// <summary>Starts a child operation with a fresh correlation identifier.</summary>
    public static RuntimeLogOperation Begin(string module, string name, params string[] paths) =>
        new(module, name, paths);

    /// <summary>Drains ambient telemetry at a caller-owned process or request boundary.</summary>
    public static Task<bool> FlushAsync() => (Ambient.Value?.Sink ?? Null).FlushAsync();

    public static async Task<T> ExecuteAsync<T>(
        string module, string name, Func<Task<T>> action,
        string[]? paths = null, Func<T, string>? result = null)
    {
        // The using only restores the outer context, because End has already run on every path and
        // the ended flag turns Dispose's "interrupted" into a no-op.
        using var operation = Begin(module, name, paths ?? Array.Empty<string>());
        try
        {
            var value = await action().ConfigureAwait(false);
            // The summary is computed before End runs. If the selector throws, the operation is
            // logged as "failed" through the general catch.
            operation.End(result?.Invoke(value) ?? "completed");
            return value;
        }
        catch (OperationCanceledException exception)
        {
            // This clause must stay above the general catch, so that cancellations are logged as
            // "cancelled" at info level rather than as errors.
            operation.End("cancelled", exception);
            throw;
        }
        catch (Exception exception)
        {
            operation.End("failed", exception);
            throw;
        }
    }

    public static async Task ExecuteAsync(
        string module, string name, Func<Task> action, string[]? paths = null)
    {
        // Wraps the action to return a dummy true, and no result selector is passed, so success is
        // always logged as "completed".
        await ExecuteAsync<bool>(module, name, async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, paths).ConfigureAwait(false);
    }

    public static void Write(
        string module, string name, string? result = null,
        string[]? paths = null, string level = "info", long? count = null,
        int? exitCode = null, Exception? exception = null, double? durationMs = null)
    {
        // Read once so the sink and both ids come from the same context snapshot.
        var context = Ambient.Value;
        var sink = context?.Sink ?? Null;
        // SafeMessage takes the first matching arm, so FileNotFoundException must stay above its
        // base IOException. A 10000-character stack trace keeps its first 8192 characters.
        sink.Write(new RuntimeLogRecord
        {
            Module = module, Event = name, Result = result, Paths = paths ?? Array.Empty<string>(),
            Level = level, OperationId = context?.OperationId,
            ParentOperationId = context?.ParentOperationId, Count = count, ExitCode = exitCode,
            DurationMs = durationMs, ExceptionType = exception?.GetType().FullName,
            ErrorCode = exception?.HResult, NativeErrorCode = (exception as Win32Exception)?.NativeErrorCode,
            Message = exception is null ? null : SafeMessage(exception),
            Stack = exception?.StackTrace is { } stack
                ? stack[..Math.Min(stack.Length, 8192)] : null
        });
    }

    /// <summary>Curated wording only; arbitrary exception messages may contain user/OS data.</summary>
    private static string SafeMessage(Exception exception) => exception switch
    {
        OperationCanceledException => "Operation cancelled.",
        UnauthorizedAccessException => "Access denied.",
        FileNotFoundException => "Required file was not found.",
        System.Text.Json.JsonException or InvalidDataException => "Invalid or unsupported input data.",
        IOException => "File or device operation failed.",
        ArgumentException => "Invalid argument or configuration.",
        Win32Exception => "External process could not be started.",
        _ => "Unexpected runtime error; inspect exception type and stack."
    };

    /// <summary>
    /// A root binding has both ids null; only operations fill them in.
    /// </summary>
    internal sealed record Context(IRuntimeLog Sink, string? OperationId, string? ParentOperationId);
    private sealed class NullRuntimeLog : IRuntimeLog
    {
        public void Write(RuntimeLogRecord record) { }
        public Task<bool> FlushAsync() => Task.FromResult(true);
    }
    private sealed class Binding : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so this captures the outer
        /// context before it is replaced.
        /// </summary>
        private readonly Context? previous = Ambient.Value;
        /// <summary>
        /// Starts a root context with no ids, even when bound inside a running operation.
        /// </summary>
        public Binding(IRuntimeLog sink) => Ambient.Value = new Context(sink, null, null);
        public void Dispose() => Ambient.Value = previous;
    }
    /// <summary>
    /// Lets callers always write using, whether or not a sink was installed.
    /// </summary>
    private sealed class UnchangedBinding : IDisposable { public void Dispose() { } }

    public sealed class RuntimeLogOperation : IDisposable
    {
        private readonly string module;
        private readonly string name;
        private readonly string[] paths;
        private readonly Context? previous = Ambient.Value;
        private readonly long started = Stopwatch.GetTimestamp();
        private bool ended;
        private bool disposed;

        internal RuntimeLogOperation(string module, string name, string[] paths)
        {
            this.module = module; this.name = name; this.paths = paths;
            // Inherits the outer sink and makes a 32-hex-digit id. The parent is the outer
            // operation's id, or null under a root binding.
            Ambient.Value = new Context(previous?.Sink ?? Null, Guid.NewGuid().ToString("N"),
                previous?.OperationId);
            // Written after the context switch, so the start event already carries the new
            // operation id.
            RuntimeLog.Write(module, name + "_started", paths: paths);
        }

        public void End(string result = "completed", Exception? exception = null,
            long? count = null, int? exitCode = null)
        {
            if (ended) return;
            ended = true;
            // "failed" and "interrupted" map to error, "blocked" and "defaults_restored" to
            // warning, and anything else to info, so "cancelled" is logged as info.
            RuntimeLog.Write(module, name + "_finished", result, paths,
                result is "failed" or "interrupted" ? "error" :
                result is "blocked" or "defaults_restored" ? "warning" : "info",
                count, exitCode, exception, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }

        /// <summary>Records explicit cancellation/interruption if no stronger outcome was reported.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Runs before the context is restored, so the finish event keeps this operation's id.
            End("interrupted");
            Ambient.Value = previous;
        }
    }
}

public sealed class RuntimeLogOptions
{
    internal Func<string, Stream>? OpenStream { get; init; }
    public string DirectoryPath { get; init; } = DefaultDirectory;
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenditionProof", "logs");
    /// <summary>
    /// 10 MiB per segment, and the 200 MiB retention default below equals twenty such segments.
    /// </summary>
    public long SegmentBytes { get; init; } = 10L * 1024 * 1024;
    public long RetainedBytes { get; init; } = 200L * 1024 * 1024;
    public TimeSpan RetentionAge { get; init; } = TimeSpan.FromDays(30);
    public int QueueCapacity { get; init; } = 4096;
}
