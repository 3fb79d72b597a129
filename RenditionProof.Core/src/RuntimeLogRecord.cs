/*
 * Holds one immutable runtime log entry; callers must set only level, module and event, while
 * defaults fill in the schema version, UTC timestamp, app version, empty session id and empty
 * paths.
 */
namespace RenditionProof.Core;

public sealed record RuntimeLogRecord
{
    public int SchemaVersion { get; init; } = RuntimeLogSchema.Version;

    /// <summary>
    /// The initializer runs when the record is built, so this is creation time, not write time.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public string Version { get; init; } = RenditionProofVersion.Current;

    public string SessionId { get; init; } = string.Empty;

    public string? OperationId { get; init; }

    public string? ParentOperationId { get; init; }

    public required string Level { get; init; }

    public required string Module { get; init; }

    public required string Event { get; init; }

    public string? Result { get; init; }

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public string[] Paths { get; init; } = [];

    public double? DurationMs { get; init; }

    public long? Count { get; init; }

    public int? ExitCode { get; init; }

    public string? ExceptionType { get; init; }

    public int? ErrorCode { get; init; }

    public int? NativeErrorCode { get; init; }

    public string? Message { get; init; }

    public string? Stack { get; init; }
}

public static class RuntimeLogSchema
{
    public const int Version = 1;
}
