using System.Collections.Concurrent;
using VellaTor.Core.Storage;
using VellaTor.Server.Transfers;

namespace VellaTor.Server;

/// <summary>
/// Decorator applied only in the testing environment when the blob backend supports staged
/// writes. Backs the <c>VELLATOR_TEST_*</c> blob-probe controls so the blob-probe
/// reconciliation worker can be exercised deterministically over real storage. The
/// staged-write methods are forwarded straight through (not delayed).
/// </summary>
internal sealed partial class TestProbeDelayBlobStorage : IStagedBlobStorage
{
    private readonly IStagedBlobStorage _inner;
    private readonly TimeSpan _delay;
    private readonly string? _failNamePrefix;
    private readonly ConcurrentDictionary<string, byte> _putFailedOnce;
    private string? _putFailOncePrefix;

    public TestProbeDelayBlobStorage(IStagedBlobStorage inner, TimeSpan delay, string? failNamePrefix = null)
    {
        _inner = inner;
        _delay = delay;
        _failNamePrefix = failNamePrefix;
        // Ordinal keys track names that differ only in case separately.
        _putFailedOnce = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Wraps <paramref name="storage"/> with a <see cref="TestProbeDelayBlobStorage"/>
    /// decorator (which both throttles and can fault-inject blob-probe lookups) when testing,
    /// staging-capable storage without range reading is in use, and at least one of the
    /// supported <c>VELLATOR_TEST_*</c> knobs is set:
    /// <c>VELLATOR_TEST_BLOB_PUT_FAIL_ONCE_PREFIX</c> — fails the first write of each
    /// object name that starts with the configured prefix (<c>*</c> matches every name);
    /// <c>VELLATOR_TEST_BLOB_PROBE_DELAY_MS</c> — makes every
    /// <see cref="GetDescriptorAsync"/>/<see cref="ExistsAsync"/> call wait that many
    /// milliseconds;
    /// <c>VELLATOR_TEST_BLOB_PROBE_FAIL_NAME_PREFIX</c> — makes probes of object names
    /// starting with the configured prefix throw (use <c>*</c> to fail every probe);
    /// <c>VELLATOR_TEST_BLOB_DELETE_FAIL_NAME</c>/<c>_PREFIX</c> — make
    /// <see cref="DeleteIfExistsAsync"/> fail for the exact object name / any name starting
    /// with the prefix.
    /// Returns <paramref name="storage"/> unchanged otherwise. Kept behind a single gate so
    /// production behaviour is unaffected.
    /// </summary>
    internal static IBlobStorage WrapForTesting(IBlobStorage storage, bool isTestingEnvironment)
    {
        // The wrapper implements only IStagedBlobStorage, so wrapping a range-reading backend
        // would hide IBlobRangeReader from type checks; such storage, non-staged storage and
        // non-testing runs get the original instance back.
        if (!isTestingEnvironment || storage is not IStagedBlobStorage staged || storage is IBlobRangeReader)
            return storage;
        var prefix = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_PROBE_FAIL_NAME_PREFIX");
        if (string.IsNullOrEmpty(prefix))
            prefix = null;
        var delayRaw = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_PROBE_DELAY_MS");
        // Non-numeric, zero or negative values mean no delay; "250" gives a 250 ms wait per probe.
        var hasDelay = int.TryParse(delayRaw, out var delayMs) && delayMs > 0;
        var deleteFailName = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_DELETE_FAIL_NAME");
        var deleteFailPrefix = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_DELETE_FAIL_PREFIX");
        // The delete knobs count whitespace-only values as unset, while the prefix knobs treat
        // only null or empty as unset.
        var hasDeleteFailure = !string.IsNullOrWhiteSpace(deleteFailName) || !string.IsNullOrWhiteSpace(deleteFailPrefix);
        var putFailOncePrefix = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_PUT_FAIL_ONCE_PREFIX");
        if (string.IsNullOrEmpty(putFailOncePrefix))
            putFailOncePrefix = null;
        // With no knob set, storage is returned unwrapped.
        if (!hasDelay && prefix is null && !hasDeleteFailure && putFailOncePrefix is null)
            return storage;
        // When only failure knobs are set, the delay is zero and probes are not slowed.
        return new TestProbeDelayBlobStorage(staged, TimeSpan.FromMilliseconds(hasDelay ? delayMs : 0), prefix)
        {
            _putFailOncePrefix = putFailOncePrefix,
        };
    }

    private void ThrowIfFailing(string blobName)
    {
        // "*" fails every probe; otherwise an ordinal, case-sensitive prefix match applies.
        if (_failNamePrefix is not null && (_failNamePrefix == "*" || blobName.StartsWith(_failNamePrefix, StringComparison.Ordinal)))
            throw new IOException($"test-injected blob probe failure for '{blobName}'");
    }

    public async Task<BlobObjectDescriptor?> GetDescriptorAsync(string blobName, CancellationToken cancellationToken = default)
    {
        // The delay runs before the failure check, so injected probe failures also arrive late.
        // Cancellation during the wait throws before the inner store is reached.
        await Task.Delay(_delay, cancellationToken);
        ThrowIfFailing(blobName);
        return await _inner.GetDescriptorAsync(blobName, cancellationToken);
    }

    public async Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        await Task.Delay(_delay, cancellationToken);
        ThrowIfFailing(blobName);
        return await _inner.ExistsAsync(blobName, cancellationToken);
    }

    public Task PutAsync(string blobName, Stream content, CancellationToken cancellationToken = default)
    {
        if (_putFailOncePrefix is not null && (_putFailOncePrefix == "*" || blobName.StartsWith(_putFailOncePrefix, StringComparison.Ordinal)))
        {
            // TryAdd succeeds once per exact name, so only the first write of each matching name
            // fails and a retry of that name goes through. The record lasts for the life of this
            // instance.
            if (_putFailedOnce.TryAdd(blobName, 0))
                throw new IOException($"test-injected blob write failure for '{InjectedStorageRoot}/{blobName}'");
        }
        return _inner.PutAsync(blobName, content, cancellationToken);
    }

    /// <summary>
    /// Reads are neither delayed nor faulted; only GetDescriptorAsync and ExistsAsync are probes.
    /// </summary>
    public Task<Stream> OpenReadAsync(string blobName, CancellationToken cancellationToken = default) =>
        _inner.OpenReadAsync(blobName, cancellationToken);

    public Task DeleteIfExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        // Any exception here skips the inner delete, so the object stays in storage.
        RelayPayloadDeletionStore.ThrowIfDeleteFailureInjected(blobName);
        return _inner.DeleteIfExistsAsync(blobName, cancellationToken);
    }

    public Task<Uri> GetPresignedDownloadUrlAsync(
        string blobName,
        TimeSpan expiry,
        string? downloadFileName = null,
        CancellationToken cancellationToken = default) =>
        _inner.GetPresignedDownloadUrlAsync(blobName, expiry, downloadFileName, cancellationToken);

    public Task<Uri> GetPresignedDownloadUrlUntilAsync(
        string blobName,
        DateTimeOffset expiresAtUtc,
        string? downloadFileName = null,
        CancellationToken cancellationToken = default) =>
        _inner.GetPresignedDownloadUrlUntilAsync(blobName, expiresAtUtc, downloadFileName, cancellationToken);

    public Task<IReadOnlyList<BlobObjectDescriptor>> ListAsync(string? prefix = null, CancellationToken cancellationToken = default) =>
        _inner.ListAsync(prefix, cancellationToken);

    public Task<BlobStorageStats> GetStatsAsync(string? prefix = null, CancellationToken cancellationToken = default) =>
        _inner.GetStatsAsync(prefix, cancellationToken);

    public Task<string> BeginStagedWriteAsync(string blobName, CancellationToken cancellationToken = default) =>
        _inner.BeginStagedWriteAsync(blobName, cancellationToken);

    public Task<string> UploadStagedWriteAsync(string blobName, string sessionId, Stream content, CancellationToken cancellationToken = default) =>
        _inner.UploadStagedWriteAsync(blobName, sessionId, content, cancellationToken);

    public Task CommitStagedWriteAsync(string blobName, string sessionId, string commitToken, CancellationToken cancellationToken = default) =>
        _inner.CommitStagedWriteAsync(blobName, sessionId, commitToken, cancellationToken);

    public Task AbortStagedWriteAsync(string blobName, string sessionId, CancellationToken cancellationToken = default) =>
        _inner.AbortStagedWriteAsync(blobName, sessionId, cancellationToken);
}
