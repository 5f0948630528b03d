/*
 * Holds the plain data records and exception types shared by the sync agent: per-file local sync
 * state, durable upload queue entries and their epoch-tagged quarantine wrapper, and exceptions
 * that carry the path, status or session details of failed reads and uploads.
 */
namespace VellaTor.Agent;

/// <summary>
/// Only path, version and hash are required; the other fields default to null, false or 0 when
/// omitted.
/// </summary>
internal sealed record LocalStateEntry(
    string RelativePath,
    int Version,
    string LastSyncedHash,
    long? SizeBytes = null,
    long? LastWriteTicks = null,
    bool PreservedLocal = false,
    string? ContentSample = null,
    int DeepVerifiedEpoch = 0);

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch it; a 2.5-second timeout
/// prints as 2.5s.
/// </summary>
internal sealed class FileSampleTimeoutException : IOException
{
    public FileSampleTimeoutException(string filePath, TimeSpan timeout)
        : base($"Fingerprint sample read exceeded {timeout.TotalSeconds:0.###}s: {filePath}")
    {
    }
}

/// <summary>
/// Task is nullable and travels together with the start status.
/// </summary>
internal sealed record SampleWorkerStartResult(SampleWorkerStartStatus Status, Task<string>? Task);

internal sealed record DurableUploadQueueEntry(
    string OperationId,
    string RelativePath,
    string ContentHash,
    long SizeBytes,
    string ObjectPath,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? UploadedAtUtc = null,
    string? UploadSessionId = null,
    long Sequence = 0);

internal sealed record AuthorizationEpochQuarantinedUpload(
    DurableUploadQueueEntry Entry,
    int AuthorizationEpoch);

internal sealed class UploadSourceMissingException : Exception
{
    public UploadSourceMissingException(string relativePath)
        : base($"Upload source missing: {relativePath}")
    {
    }
}

internal sealed class UploadChunkAbortCycleSignal : Exception
{
    public UploadChunkAbortCycleSignal()
        : base("Upload chunk aborted for this drain cycle.")
    {
    }
}

internal sealed class DeltaBaseUnavailableException : Exception
{
    /// <summary>
    /// A null status leaves the message ending after the HTTP code and a space; all three arguments
    /// stay readable as properties.
    /// </summary>
    public DeltaBaseUnavailableException(string relativePath, int statusCode, string? status)
        : base($"Delta base unavailable on the relay for {relativePath}: HTTP {statusCode} {status}")
    {
        RelativePath = relativePath;
        StatusCode = statusCode;
        Status = status;
    }

    public string RelativePath { get; }
    public int StatusCode { get; }
    public string? Status { get; }
}

internal sealed class UploadSessionUnusableException : Exception
{
    public UploadSessionUnusableException(string relativePath, string sessionId, string state)
        : base($"Upload session {sessionId} for {relativePath} is {state} and cannot be reused.")
    {
        RelativePath = relativePath;
        SessionId = sessionId;
        State = state;
    }

    public string RelativePath { get; }
    public string SessionId { get; }
    public string State { get; }
}
