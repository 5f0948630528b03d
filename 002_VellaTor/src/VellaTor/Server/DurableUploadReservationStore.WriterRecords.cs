/*
 * Defines the records a reservation store returns about upload writers and pending named-payload
 * holds, and the lease that binds one writer to one operation. The store constructs each lease
 * with the scope, operation and writer ids. Disposing the lease asks that store to release the
 * writer under those same ids.
 */
namespace VellaTor.Server;

public sealed record DurableUploadWriterSnapshot(
    string WriterId,
    string ProcessInstanceId,
    DateTimeOffset StartedAtUtc,
    string MachineId,
    string ProcessId,
    string ProcessStartIdentity,
    DurableWriterProcessLiveness ProcessLiveness,
    bool IsLiveInCurrentProcess);

public sealed record DurableNamedPayloadPendingHold(
    string Scope,
    string OperationId,
    string UserId,
    string Fingerprint,
    string PayloadBlobName,
    string Status,
    long UserQuotaBytes,
    long GlobalBytes,
    long UserHoldBytes,
    long GlobalHoldBytes,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<DurableUploadWriterSnapshot> Writers);

/// <summary>
/// When HeldAtAdmission is not passed, it holds null even though its type is non-nullable.
/// </summary>
public sealed record DurableUploadReservationResult(
    DurableUploadReservationDisposition Disposition,
    DurableUploadHeldBytes HeldAtAdmission = null!);

public sealed class DurableUploadWriterLease : IAsyncDisposable
{
    private readonly DurableUploadReservationStore _store;
    private readonly string _scope;
    private readonly string _operationId;
    private readonly string _writerId;
    private readonly string _processInstanceId;
    /// <summary>
    /// Stays 0 until the first DisposeAsync sets it to 1.
    /// </summary>
    private int _disposed;

    internal DurableUploadWriterLease(
        DurableUploadReservationStore store,
        string scope,
        string operationId,
        string writerId,
        string processInstanceId)
    {
        _store = store;
        _scope = scope;
        _operationId = operationId;
        _writerId = writerId;
        _processInstanceId = processInstanceId;
    }

    internal string WriterId => _writerId;
    internal string ProcessInstanceId => _processInstanceId;

    public async ValueTask DisposeAsync()
    {
        // Exchange lets release run once even when DisposeAsync is called twice or from two
        // threads together. The first caller reads 0 and proceeds, and later callers read 1 and
        // return.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _store.ReleaseWriterAsync(_scope, _operationId, _writerId);
    }
}
