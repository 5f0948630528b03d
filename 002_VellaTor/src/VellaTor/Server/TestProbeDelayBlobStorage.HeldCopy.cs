using VellaTor.Core.Storage;
using VellaTor.Server.Transfers;

namespace VellaTor.Server;

/// <summary>
/// Test seam: wraps an <see cref="IStagedBlobStorage"/> and adds a configurable delay before each
/// blind <b>read/probe</b> (descriptor, exists). All other operations pass straight through, so
/// only these probes are slowed, which gives race tests timing control over background
/// readers. Deletes additionally honour the injected delete failures of
/// <see cref="RelayPayloadDeletionStore"/>.
///
/// An optional name-prefix selector makes the probes fail with an <see cref="IOException"/>
/// for matching blob names ("*" matches every name). Only applied in a testing environment.
/// </summary>
internal sealed class TestProbeDelayBlobStorage : IStagedBlobStorage
{
    private readonly IStagedBlobStorage _inner;
    private readonly TimeSpan _delay;
    // Blob names starting with this prefix fail (IOException) on the probe operations;
    // null = none.
    private readonly string? _failNamePrefix;

    public TestProbeDelayBlobStorage(IStagedBlobStorage inner, TimeSpan delay, string? failNamePrefix = null)
    {
        _inner = inner;
        _delay = delay;
        _failNamePrefix = failNamePrefix;
    }

    internal static IBlobStorage WrapForTesting(
        IBlobStorage storage, bool isTestingEnvironment)
    {
        // A store that is also an IBlobRangeReader is never wrapped, because the wrapper would
        // hide the range interface from callers that type-test for it.
        if (!isTestingEnvironment || storage is not IStagedBlobStorage staged
            || storage is IBlobRangeReader)
        {
            // Production, a store without staged writes, or a range reader whose range
            // capability this wrapper cannot proxy: leave untouched.
            return storage;
        }

        // An empty value counts as unset, so only a non-empty prefix turns probe failures on.
        var prefix = Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_PROBE_FAIL_NAME_PREFIX");
        if (string.IsNullOrEmpty(prefix)) prefix = null;

        // A missing, unparsable, zero or negative delay means no delay; for example "250" gives
        // 250 ms, while "-5" gives none.
        var hasProbeDelay = int.TryParse(
            Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_PROBE_DELAY_MS"),
            out var delayMs) && delayMs > 0;

        // Delete failures are read by RelayPayloadDeletionStore on each delete, so these variables
        // only decide whether wrapping is needed at all.
        var hasDeleteFailure =
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_DELETE_FAIL_NAME")) ||
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELLATOR_TEST_BLOB_DELETE_FAIL_PREFIX"));

        // With no delay, no probe prefix and no delete failure configured, the store stays
        // unwrapped, so tests that set nothing run against the plain store.
        if (!hasProbeDelay && prefix == null && !hasDeleteFailure)
        {
            return storage;
        }

        return new TestProbeDelayBlobStorage(
            staged,
            TimeSpan.FromMilliseconds(hasProbeDelay ? delayMs : 0),
            prefix);
    }

    private void ThrowIfFailing(string blobName)
    {
        // "*" fails every name; any other prefix is matched ordinally and case-sensitively.
        if (_failNamePrefix != null
            && (_failNamePrefix == "*" || blobName.StartsWith(_failNamePrefix, StringComparison.Ordinal)))
        {
            throw new IOException($"test-injected blob probe failure for '{blobName}'");
        }
    }

    // The delay applies only to the blind read/probe operations (descriptor, exists), so
    // writes and reads of content are not slowed.
    public async Task<BlobObjectDescriptor> GetDescriptorAsync(string blobName, CancellationToken cancellationToken = default)
    {
        // The delay comes before the failure check, so a failing probe still takes the full delay,
        // and cancellation during the wait throws instead of reaching the inner store.
        await Task.Delay(_delay, cancellationToken);
        ThrowIfFailing(blobName);
        var descriptor = await _inner.GetDescriptorAsync(blobName, cancellationToken);
        return descriptor;
    }

    public async Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        await Task.Delay(_delay, cancellationToken);
        ThrowIfFailing(blobName);
        var exists = await _inner.ExistsAsync(blobName, cancellationToken);
        return exists;
    }

    public Task PutAsync(string blobName, Stream content, CancellationToken cancellationToken = default) =>
        _inner.PutAsync(blobName, content, cancellationToken);

    public Task<Stream> OpenReadAsync(string blobName, CancellationToken cancellationToken = default) =>
        _inner.OpenReadAsync(blobName, cancellationToken);

    public Task DeleteIfExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        // An injected failure throws before the inner delete runs, so the blob is left in place.
        RelayPayloadDeletionStore.ThrowIfDeleteFailureInjected(blobName);
        return _inner.DeleteIfExistsAsync(blobName, cancellationToken);
    }

    public Task<Uri> GetPresignedDownloadUrlAsync(string blobName, TimeSpan expiry, string? downloadFileName = null, CancellationToken cancellationToken = default) =>
        _inner.GetPresignedDownloadUrlAsync(blobName, expiry, downloadFileName, cancellationToken);

    public Task<Uri> GetPresignedDownloadUrlUntilAsync(string blobName, DateTimeOffset expiresAtUtc, string? downloadFileName = null, CancellationToken cancellationToken = default) =>
        _inner.GetPresignedDownloadUrlUntilAsync(blobName, expiresAtUtc, downloadFileName, cancellationToken);

    public Task<IReadOnlyList<BlobObjectDescriptor>> ListAsync(string? prefix = null, CancellationToken cancellationToken = default) =>
        _inner.ListAsync(prefix, cancellationToken);

    public Task<BlobStorageStats> GetStatsAsync(string? prefix = null, CancellationToken cancellationToken = default) =>
        _inner.GetStatsAsync(prefix, cancellationToken);

    public Task<string?> BeginStagedWriteAsync(string blobName, CancellationToken cancellationToken = default) =>
        _inner.BeginStagedWriteAsync(blobName, cancellationToken);

    public Task<string?> UploadStagedWriteAsync(string blobName, string sessionId, Stream content, CancellationToken cancellationToken = default) =>
        _inner.UploadStagedWriteAsync(blobName, sessionId, content, cancellationToken);

    public Task CommitStagedWriteAsync(string blobName, string sessionId, string? commitToken, CancellationToken cancellationToken = default) =>
        _inner.CommitStagedWriteAsync(blobName, sessionId, commitToken, cancellationToken);

    public Task AbortStagedWriteAsync(string blobName, string sessionId, CancellationToken cancellationToken = default) =>
        _inner.AbortStagedWriteAsync(blobName, sessionId, cancellationToken);
}
