/*
 * Caches relay blob reads in memory. It holds three kinds of data: short-lived storage
 * descriptors, hash-verified package slices, and fixed-size windows used to answer small partial
 * range requests. Each load runs through a per-key Lazy task in a concurrent in-flight map, so
 * concurrent callers for the same key share one storage read, and that entry is dropped once its
 * task completes. All payload bytes share one byte budget guarded by _payloadGate, with a linked
 * list giving least-recently-used eviction order alongside a sliding expiry. InvalidateBlob clears
 * a blob's descriptor and every payload key built from its normalized name.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

/// <summary>
/// Coordinates verified random-access delivery and bounded cache keys for fragmented relay blobs.
/// </summary>
internal sealed class RelayRangedDownloadCache
{
    /// <summary>
    /// Size of the chunks a blob is split into for partial range reads; with 512 KiB windows, a
    /// range of at most 64 KiB spans no more than two windows.
    /// </summary>
    internal const int DefaultWindowBytes = 512 * 1024;
    internal const long DefaultMaxCachedBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Larger payloads are still returned to the caller but never stored, so one slice cannot take
    /// most of the budget.
    /// </summary>
    internal const long MaxSingleCachedEntryBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Descriptor count at which LoadAndCacheDescriptorAsync prunes before adding another entry.
    /// </summary>
    internal const int MaxCachedDescriptors = 4096;

    private static readonly TimeSpan DescriptorTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Payload expiry slides: each cache hit resets it to now plus this value.
    /// </summary>
    private static readonly TimeSpan PayloadTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Descriptor with an absolute expiry; unlike payloads, descriptor entries are not extended on
    /// hits.
    /// </summary>
    private sealed record CachedDescriptorEntry(
        BlobObjectDescriptor Descriptor,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Payload bytes with a mutable expiry and the LRU list node for the key, so promotion and
    /// removal are constant-time list operations.
    /// </summary>
    private sealed class CachedPayloadEntry
    {
        public CachedPayloadEntry(byte[] bytes, DateTimeOffset expiresAtUtc, LinkedListNode<string> node)
        {
            Bytes = bytes;
            ExpiresAtUtc = expiresAtUtc;
            Node = node;
        }

        public byte[] Bytes { get; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public LinkedListNode<string> Node { get; }
    }

    /// <summary>
    /// The payload map, _payloadLru and _cachedBytes must change together and only while
    /// _payloadGate is held.
    /// </summary>
    private readonly Dictionary<string, CachedPayloadEntry> _payloadEntries = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _payloadLru = new();
    private readonly object _payloadGate = new();
    /// <summary>
    /// Shared by slice and window loads; their keys differ in the '|slice|' or '|win|' segment, so
    /// they do not collide.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<byte[]>>> _inFlightPayloads =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Descriptor keys compare case-insensitively but, unlike payload keys, are not trimmed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedDescriptorEntry> _descriptors =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<BlobObjectDescriptor>>>
        _inFlightDescriptors = new(StringComparer.OrdinalIgnoreCase);
    private readonly long _maxCachedBytes;
    private readonly int _windowBytes;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Running sum of stored payload lengths, kept within _maxCachedBytes by StorePayload.
    /// </summary>
    private long _cachedBytes;

    public RelayRangedDownloadCache(
        long maxCachedBytes = DefaultMaxCachedBytes,
        int windowBytes = DefaultWindowBytes,
        TimeProvider? timeProvider = null)
    {
        // Negative budgets clamp to zero, which stops payloads being stored and turns off window
        // serving.
        _maxCachedBytes = Math.Max(0L, maxCachedBytes);
        _windowBytes = Math.Max(MaxCachedDescriptors, windowBytes);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Process-wide instance with the default limits.
    /// </summary>
    public static RelayRangedDownloadCache Shared { get; } = new();

    public long CachedBytes
    {
        get
        {
            lock (_payloadGate)
            {
                return _cachedBytes;
            }
        }
    }

    public async Task<BlobObjectDescriptor> GetDescriptorAsync(
        IBlobStorage storage,
        string storedFileName,
        bool allowCached,
        CancellationToken cancellationToken)
    {
        // Goes straight to storage when caching is refused or the name is blank; storage still
        // receives the name as given.
        if (!allowCached || string.IsNullOrWhiteSpace(storedFileName))
        {
            return await storage.GetDescriptorAsync(storedFileName, cancellationToken);
        }

        var now = _timeProvider.GetUtcNow();
        // An expired entry is not removed here; the load below overwrites it.
        if (_descriptors.TryGetValue(storedFileName, out var cached) && now < cached.ExpiresAtUtc)
        {
            return cached.Descriptor;
        }

        // ExecutionAndPublication lets only one loader run per key, even when several callers race
        // on GetOrAdd.
        var lazy = _inFlightDescriptors.GetOrAdd(
            storedFileName,
            key => new Lazy<Task<BlobObjectDescriptor>>(
                () => LoadAndCacheDescriptorAsync(storage, key),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            // WaitAsync lets this caller stop waiting on cancellation without cancelling the
            // shared load, which runs under its own timeout.
            return await lazy.Value.WaitAsync(cancellationToken);
        }
        finally
        {
            // Removes the in-flight entry only once it has finished, and only if it is still this
            // same Lazy, so a newer load for the key stays; faulted loads are removed as well, so
            // the next call retries.
            if (lazy.IsValueCreated && lazy.Value.IsCompleted)
            {
                _inFlightDescriptors.TryRemove(KeyValuePair.Create(storedFileName, lazy));
            }
        }
    }

    public async Task<byte[]> GetVerifiedPackageSliceBytesAsync(
        IBlobStorage storage,
        string storedFileName,
        PackageSlice slice,
        CancellationToken cancellationToken)
    {
        // The key holds record id, offset, length and expected hash, so different slices of one
        // blob never share bytes.
        var cacheKey = BuildSliceKey(storedFileName, slice);
        if (TryGetCachedPayload(cacheKey, out var cachedBytes))
        {
            return cachedBytes;
        }

        var lazy = _inFlightPayloads.GetOrAdd(
            cacheKey,
            _ => new Lazy<Task<byte[]>>(
                () => LoadAndVerifyPackageSliceCoreAsync(storage, storedFileName, slice, cacheKey),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await lazy.Value.WaitAsync(cancellationToken);
        }
        finally
        {
            if (lazy.IsValueCreated && lazy.Value.IsCompleted)
            {
                _inFlightPayloads.TryRemove(KeyValuePair.Create(cacheKey, lazy));
            }
        }
    }

    public async Task<Stream?> TryOpenCachedWindowRangeAsync(
        IBlobStorage storage,
        string storedFileName,
        BlobObjectDescriptor descriptor,
        RelayBlobRange range,
        CancellationToken cancellationToken)
    {
        // Window serving needs range reads, a known positive length, a partial request of at most
        // 64 KiB and a budget that fits a whole window; null tells the caller to read storage
        // directly.
        if (storage is not IBlobRangeReader rangeReader ||
            !descriptor.LengthKnown ||
            descriptor.LengthBytes <= 0 ||
            range.Kind != RelayBlobRangeKind.Partial ||
            range.Count <= 0 ||
            range.Count > 64 * 1024 ||
            _maxCachedBytes < _windowBytes)
        {
            return null;
        }

        // Example with 524288-byte windows: offset 600000, count 1000 gives windows 1 and 600999 /
        // 524288 = 1, so one window serves it starting at 600000 - 524288 = 75712.
        var firstWindowIndex = range.Offset / _windowBytes;
        var lastWindowIndex = (range.Offset + range.Count - 1) / _windowBytes;
        if (firstWindowIndex == lastWindowIndex)
        {
            var window = await GetOrLoadWindowBytesAsync(
                rangeReader,
                storedFileName,
                descriptor,
                firstWindowIndex,
                cancellationToken);
            var windowStart = firstWindowIndex * _windowBytes;
            var offsetInWindow = checked((int)(range.Offset - windowStart));
            // A window shorter than the requested span drops every cached entry for the blob
            // before failing, so the next request reloads the descriptor and windows.
            if (offsetInWindow < 0 || offsetInWindow + range.Count > window.Length)
            {
                InvalidateBlob(storedFileName);
                throw new EndOfStreamException("Cached relay window was shorter than expected.");
            }

            // Read-only view over the cached array with no copy, so the shared window bytes cannot
            // be written through it.
            return new MemoryStream(window, offsetInWindow, checked((int)range.Count), writable: false);
        }

        // Example: offset 524000, count 1000 crosses from window 0 into window 1; with a full
        // first window, 288 bytes come from the end of window 0 and 712 from the start of window
        // 1.
        if (lastWindowIndex == firstWindowIndex + 1)
        {
            var firstBytes = await GetOrLoadWindowBytesAsync(
                rangeReader,
                storedFileName,
                descriptor,
                firstWindowIndex,
                cancellationToken);
            var lastBytes = await GetOrLoadWindowBytesAsync(
                rangeReader,
                storedFileName,
                descriptor,
                lastWindowIndex,
                cancellationToken);
            var firstWindowStart = firstWindowIndex * _windowBytes;
            var offsetInFirstWindow = checked((int)(range.Offset - firstWindowStart));
            var takeFromFirstWindow = firstBytes.Length - offsetInFirstWindow;
            var takeFromLastWindow = checked((int)range.Count) - takeFromFirstWindow;
            if (offsetInFirstWindow < 0 ||
                takeFromFirstWindow <= 0 ||
                takeFromLastWindow <= 0 ||
                takeFromLastWindow > lastBytes.Length)
            {
                InvalidateBlob(storedFileName);
                throw new EndOfStreamException("Cached relay boundary windows were shorter than expected.");
            }

            // A new array is needed because the two windows are separate cached buffers.
            var joined = new byte[checked((int)range.Count)];
            Buffer.BlockCopy(firstBytes, offsetInFirstWindow, joined, 0, takeFromFirstWindow);
            Buffer.BlockCopy(lastBytes, 0, joined, takeFromFirstWindow, takeFromLastWindow);
            return new MemoryStream(joined, 0, joined.Length, writable: false);
        }

        // Ranges covering three or more windows return null so the caller reads storage directly.
        return null;
    }

    public void InvalidateBlob(string storedFileName)
    {
        if (string.IsNullOrWhiteSpace(storedFileName))
        {
            return;
        }

        _descriptors.TryRemove(storedFileName, out _);
        // The trailing '|' keeps a name such as 'a' from matching the keys of 'ab'.
        var normalizedPrefix = NormalizeBlobKey(storedFileName) + "|";
        lock (_payloadGate)
        {
            // Keys are copied to a list first because RemovePayloadEntryLocked changes the
            // dictionary being enumerated.
            var keys = _payloadEntries.Keys
                .Where(key => key.StartsWith(normalizedPrefix, StringComparison.Ordinal))
                .ToList();
            foreach (var key in keys)
            {
                RemovePayloadEntryLocked(key);
            }
        }
    }

    private async Task<BlobObjectDescriptor> LoadAndCacheDescriptorAsync(IBlobStorage storage, string storedFileName)
    {
        // Uses its own 15-second timeout rather than a caller token, because one caller's
        // cancellation must not fail a load that other callers await.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var descriptor = await storage.GetDescriptorAsync(storedFileName, timeout.Token);
        // Null, unknown-length or empty descriptors are returned but not cached, so they are
        // fetched again on the next call.
        if (descriptor != null && descriptor.LengthKnown && descriptor.LengthBytes > 0)
        {
            // The cap is soft: concurrent loads can each pass this check and add an entry.
            if (_descriptors.Count >= MaxCachedDescriptors)
            {
                PruneExpiredDescriptors();
            }

            _descriptors[storedFileName] = new CachedDescriptorEntry(
                descriptor,
                _timeProvider.GetUtcNow() + DescriptorTtl);
        }

        return descriptor;
    }

    private void PruneExpiredDescriptors()
    {
        var now = _timeProvider.GetUtcNow();
        // ConcurrentDictionary allows removal during enumeration.
        foreach (var entry in _descriptors)
        {
            if (now >= entry.Value.ExpiresAtUtc)
            {
                _descriptors.TryRemove(entry.Key, out _);
            }
        }

        if (_descriptors.Count >= MaxCachedDescriptors)
        {
            // If removing expired entries left no room, this drops a quarter of the cap (1024
            // entries) in enumeration order, which does not follow age.
            foreach (var entry in _descriptors.Take(MaxCachedDescriptors / 4))
            {
                _descriptors.TryRemove(entry.Key, out _);
            }
        }
    }

    private async Task<byte[]> LoadAndVerifyPackageSliceCoreAsync(
        IBlobStorage storage,
        string storedFileName,
        PackageSlice slice,
        string cacheKey)
    {
        // Own 30-second timeout, detached from any single waiting caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var packageStream = storage is IBlobRangeReader rangeReader
            ? await rangeReader.OpenReadRangeAsync(
                storedFileName,
                slice.OffsetBytes,
                slice.LengthBytes,
                timeout.Token)
            : await storage.OpenReadAsync(storedFileName, timeout.Token);

        // A whole-blob stream starts at offset zero, so the slice offset is skipped before
        // reading.
        if (storage is not IBlobRangeReader)
        {
            await SkipBytesAsync(packageStream, slice.OffsetBytes, timeout.Token);
        }

        // A slice longer than int.MaxValue throws OverflowException; ReadExactlyAsync throws
        // EndOfStreamException if the stream ends early.
        var packageBytes = new byte[checked((int)slice.LengthBytes)];
        await packageStream.ReadExactlyAsync(packageBytes, timeout.Token);
        // Hex case is ignored; a mismatch throws before StorePayload, so bytes that fail the check
        // are not cached.
        var actualTransportHash = Convert.ToHexString(SHA256.HashData(packageBytes));
        if (!actualTransportHash.Equals(slice.TransportHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new PackageSliceHashMismatchException();
        }

        StorePayload(cacheKey, packageBytes);
        return packageBytes;
    }

    private async Task<byte[]> GetOrLoadWindowBytesAsync(
        IBlobRangeReader rangeReader,
        string storedFileName,
        BlobObjectDescriptor descriptor,
        long windowIndex,
        CancellationToken cancellationToken)
    {
        var windowStart = windowIndex * _windowBytes;
        // The last window is cut at the blob's end: for a 1000000-byte blob, window 1 has length
        // 1000000 - 524288 = 475712.
        var windowLength = checked((int)Math.Min((long)_windowBytes, descriptor.LengthBytes - windowStart));
        // Length and last-modified ticks in the key make a changed blob miss its old windows; the
        // normalized name prefix lets InvalidateBlob find them.
        var cacheKey = $"{NormalizeBlobKey(storedFileName)}|win|{descriptor.LengthBytes}|{descriptor.LastModifiedUtc.UtcTicks}|{windowIndex}";
        // A cached entry of the wrong length is ignored and loaded again.
        if (TryGetCachedPayload(cacheKey, out var cachedBytes) && cachedBytes.Length == windowLength)
        {
            return cachedBytes;
        }

        var lazy = _inFlightPayloads.GetOrAdd(
            cacheKey,
            _ => new Lazy<Task<byte[]>>(
                async () =>
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    await using var stream = await rangeReader.OpenReadRangeAsync(
                        storedFileName,
                        windowStart,
                        windowLength,
                        timeout.Token);
                    var bytes = new byte[windowLength];
                    await stream.ReadExactlyAsync(bytes, timeout.Token);
                    // Stored before returning, so callers arriving after the in-flight entry is
                    // removed find the bytes in the cache.
                    StorePayload(cacheKey, bytes);
                    return bytes;
                },
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await lazy.Value.WaitAsync(cancellationToken);
        }
        finally
        {
            if (lazy.IsValueCreated && lazy.Value.IsCompleted)
            {
                _inFlightPayloads.TryRemove(KeyValuePair.Create(cacheKey, lazy));
            }
        }
    }

    /// <summary>
    /// A hit moves the key to the list tail (most recently used) and extends its expiry; an expired
    /// entry is removed and reported as a miss.
    /// </summary>
    private bool TryGetCachedPayload(string key, out byte[] bytes)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_payloadGate)
        {
            if (_payloadEntries.TryGetValue(key, out var entry))
            {
                if (now < entry.ExpiresAtUtc)
                {
                    _payloadLru.Remove(entry.Node);
                    _payloadLru.AddLast(entry.Node);
                    entry.ExpiresAtUtc = now + PayloadTtl;
                    bytes = entry.Bytes;
                    return true;
                }

                RemovePayloadEntryLocked(key);
            }
        }

        bytes = Array.Empty<byte>();
        return false;
    }

    private void StorePayload(string key, byte[] bytes)
    {
        // Empty or oversized buffers are skipped silently, and the caller still uses them.
        if (bytes.Length == 0 || bytes.Length > MaxSingleCachedEntryBytes || bytes.Length > _maxCachedBytes)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        lock (_payloadGate)
        {
            // Removing any existing entry first keeps _cachedBytes from counting the same key
            // twice.
            RemovePayloadEntryLocked(key);
            EvictExpiredPayloadsLocked(now);

            // Evicts from the list head, the least recently used, until the new bytes fit; with a
            // 64 MiB budget, 63.5 MiB used and 1 MiB to add, old entries go until at most 63 MiB
            // remain.
            while (_cachedBytes + bytes.Length > _maxCachedBytes)
            {
                var node = _payloadLru.First;
                if (node == null)
                {
                    break;
                }

                RemovePayloadEntryLocked(node.Value);
            }

            if (_cachedBytes + bytes.Length > _maxCachedBytes)
            {
                return;
            }

            var lruNode = _payloadLru.AddLast(key);
            _payloadEntries[key] = new CachedPayloadEntry(bytes, now + PayloadTtl, lruNode);
            _cachedBytes += bytes.Length;
        }
    }

    private void EvictExpiredPayloadsLocked(DateTimeOffset now)
    {
        // Walks the whole list because sliding expiry does not keep expired entries grouped at the
        // head.
        var node = _payloadLru.First;
        while (node != null)
        {
            // Next is read first because removing the node detaches it from the list.
            var next = node.Next;
            if (_payloadEntries.TryGetValue(node.Value, out var entry) && now >= entry.ExpiresAtUtc)
            {
                RemovePayloadEntryLocked(node.Value);
            }

            node = next;
        }
    }

    /// <summary>
    /// Caller must hold _payloadGate; a missing key does nothing.
    /// </summary>
    private void RemovePayloadEntryLocked(string key)
    {
        if (_payloadEntries.Remove(key, out var entry))
        {
            _payloadLru.Remove(entry.Node);
            // Clamped so the total never goes negative.
            _cachedBytes = Math.Max(0L, _cachedBytes - entry.Bytes.Length);
        }
    }

    private static string BuildSliceKey(string storedFileName, PackageSlice slice)
    {
        // The hash is upper-cased so expected hashes that differ only in hex case share one entry.
        return $"{NormalizeBlobKey(storedFileName)}|slice|{slice.RecordId}|{slice.OffsetBytes}|{slice.LengthBytes}|{slice.TransportHash.ToUpperInvariant()}";
    }

    private static string NormalizeBlobKey(string storedFileName)
    {
        // Trimmed and lower-cased so names that differ in case or surrounding spaces map to the
        // same payload keys.
        return storedFileName.Trim().ToLowerInvariant();
    }

    private static async Task SkipBytesAsync(Stream stream, long count, CancellationToken cancellationToken)
    {
        if (count <= 0)
        {
            return;
        }

        // Seekable streams skip in place; others are read and discarded in 64 KiB chunks.
        if (stream.CanSeek)
        {
            stream.Seek(count, SeekOrigin.Current);
            return;
        }

        var scratch = new byte[64 * 1024];
        var remaining = count;
        while (remaining > 0)
        {
            var read = await stream.ReadAsync(
                scratch.AsMemory(0, (int)Math.Min(scratch.Length, remaining)),
                cancellationToken);
            // A stream shorter than the offset fails rather than yielding a slice from the wrong
            // position.
            if (read == 0)
            {
                throw new EndOfStreamException("Package stream ended before slice offset.");
            }

            remaining -= read;
        }
    }
}

/// <summary>
/// Thrown when a slice's SHA-256 does not match its expected transport hash.
/// </summary>
internal sealed class PackageSliceHashMismatchException : Exception;
