/// <summary>
/// Shapes batch upload slices, upload receipts, download manifest entries and browse listings as
/// immutable records, alongside an exception that carries the items whose metadata commit outcome
/// is unknown. WeightedResourceBudget caps concurrent use of a shared quantity: callers acquire a
/// weighted Lease and release it by disposing.
/// </summary>
internal sealed record BatchPackageSlice(
    string PackageId,
    long PackageSizeBytes,
    long OffsetBytes,
    long LengthBytes,
    string TransportHash);
internal sealed record UploadReceiptRecord(
    string FolderId,
    string UploaderDeviceId,
    string OperationId,
    string RelativePath,
    string LogicalContentHash,
    long LogicalSizeBytes,
    int? BaseVersion,
    string Status,
    string ResultKind,
    string? RecordId,
    int? RecordVersion,
    string? Error);
/// <summary>
/// The batch items travel with the exception in Items, and the underlying failure is kept as
/// InnerException.
/// </summary>
internal sealed class BatchCommitUnknownException(IReadOnlyList<BatchCommitItem> items, Exception innerException)
    : Exception("Batch metadata commit outcome is unknown.", innerException)
{
    public IReadOnlyList<BatchCommitItem> Items { get; } = items;
}
internal sealed class WeightedResourceBudget
{
    private readonly long _capacity;
    private long _used;
    private readonly object _gate = new();

    public WeightedResourceBudget(long capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    /// <summary>
    /// Waits by polling every 5 ms until enough capacity is free. For example, with capacity 10 and
    /// 7 used, a request for 4 waits until a lease of at least 1 is disposed. Waiters are not
    /// queued, so whichever poll first sees room wins.
    /// </summary>
    public async ValueTask<Lease> AcquireAsync(long requested, CancellationToken cancellationToken)
    {
        // Zero or negative requests are counted as 1.
        requested = Math.Max(1, requested);
        if (requested > _capacity)
        {
            throw new ArgumentOutOfRangeException(nameof(requested), "The requested resource exceeds the budget capacity.");
        }

        while (true)
        {
            lock (_gate)
            {
                if (requested <= _capacity - _used)
                {
                    _used += requested;
                    return new Lease(this, requested);
                }
            }

            // If cancellation is requested, Task.Delay throws, so no capacity is reserved.
            await Task.Delay(TimeSpan.FromMilliseconds(5), cancellationToken);
        }
    }

    private void Release(long amount)
    {
        lock (_gate)
        {
            // Clamped so that used never falls below zero.
            _used = Math.Max(0, _used - amount);
        }
    }

    public readonly struct Lease : IDisposable
    {
        private readonly WeightedResourceBudget _owner;
        private readonly long _reserved;

        internal Lease(WeightedResourceBudget owner, long reserved)
        {
            _owner = owner;
            _reserved = reserved;
        }

        /// <summary>
        /// For a default Lease, the owner is null and Dispose does nothing.
        /// </summary>
        public void Dispose() => _owner?.Release(_reserved);
    }
}
internal sealed record BatchDownloadManifestEntry(
    string Id,
    string RelativePath,
    long SizeBytes,
    string Status,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null);
internal sealed record BrowseEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long SizeBytes,
    string ModifiedAtUtc);
