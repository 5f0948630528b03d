using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Server;

/// <summary>
/// Files staged on local disk for segmented browse file fetches. Each file is written chunk by
/// chunk in buffer-sized reads, so no whole file is held in memory.
/// </summary>
/// <remarks>
/// Each entry carries the caller's staged-capacity and disk reservations and gives them back when
/// it is removed. A periodic sweep removes entries whose request is no longer live, and a new
/// store clears files that an earlier relay process left in its directory.
/// </remarks>
internal sealed class BrowseFileSegmentStore : IDisposable
{
    /// <summary>
    /// Decides whether an entry's request still holds its staged file; Sweep asks it twice, once
    /// without the gate and once with it.
    /// </summary>
    private readonly Func<BrowseRelayRequest, bool> _isLive;
    private readonly Timer _sweepTimer;

    /// <summary>The directory staged files live in.</summary>
    internal string Directory { get; }

    /// <param name="startSweepTimer">Arm the periodic one-minute sweep.</param>
    internal BrowseFileSegmentStore(string directory, Func<BrowseRelayRequest, bool> isLive,
        bool startSweepTimer = true)
    {
        Directory = directory;
        _isLive = isLive;
        // Files already in this directory were left by an earlier relay process; no entry of this
        // store references them.
        try
        {
            if (System.IO.Directory.Exists(directory))
                foreach (var file in System.IO.Directory.EnumerateFiles(directory))
                    try { File.Delete(file); } catch (Exception ex) { Telemetry.CaptureError("Could not delete a browse segment file left by an earlier relay process.", ex); }
        }
        catch (Exception ex) { Telemetry.CaptureError("Could not list browse segment files left by an earlier relay process.", ex); }
        // Creates the directory when it is missing and does nothing when it already exists, so a
        // failed cleanup above still leaves a usable store.
        System.IO.Directory.CreateDirectory(directory);
        if (startSweepTimer)
        {
            // The first sweep runs one minute after construction, not at once.
            _sweepTimer = new Timer(_ => SweepFromTimer(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
    }

    private void SweepFromTimer()
    {
        // An exception escaping a timer callback would crash the process, so the sweep error is
        // captured instead.
        try { Sweep(); } catch (Exception ex) { Telemetry.CaptureError("The browse segment sweep failed.", ex); }
    }

    /// <summary>Entries currently held.</summary>
    internal int Count => _entries.Count;

    /// <summary>
    /// One staged file. Its <see cref="Gate"/> guards it against a concurrent append, serving or
    /// removal.
    /// </summary>
    internal sealed class Entry
    {
        public required BrowseRelayRequest Request { get; init; }
        /// <summary>The total size the upload declared.</summary>
        public required long TotalBytes { get; init; }
        public required string Path { get; init; }
        /// <summary>Bytes committed so far; the next chunk must start here.</summary>
        public long ReceivedBytes;
        /// <summary>True once the entry left the store.</summary>
        public bool Removed;
        /// <summary>
        /// The staged-capacity reservation, released by <see cref="ReleaseStagedCap"/> or when the
        /// entry is removed.
        /// </summary>
        public IDisposable? StagedCap;
        /// <summary>The disk reservation, released once when the entry is removed.</summary>
        public IDisposable? Disk;
        /// <summary>Guards the file against a concurrent upload / fetch stream / cleanup.</summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    /// <summary>
    /// One entry per request id: a second Add for the same id gets the existing entry back.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>The entry for a request, or null when nothing is staged under it.</summary>
    internal Entry? Find(string requestId) => _entries.GetValueOrDefault(requestId);

    /// <summary>
    /// Stages a fresh, empty file for the request; the new entry takes over the caller's
    /// staged-capacity and disk reservations. When an entry already exists for the request it is
    /// returned with <c>AlreadyStaged</c> set, and the new file and both reservations are
    /// released; they are released too when the file cannot be created.
    /// </summary>
    internal (Entry Entry, bool AlreadyStaged) Add(BrowseRelayRequest request, long totalBytes,
        IDisposable? stagedCap, IDisposable? disk)
    {
        // A unique per-entry file name keeps a late sweep from a removed request off a replacement.
        var path = System.IO.Path.Combine(Directory, request.Id + "." + Guid.NewGuid().ToString("N") + ".segments");
        // These flags tell the finally block what this call still owns when it leaves without
        // adding an entry.
        var added = false;
        var fileCreated = false;
        try
        {
            // CreateNew: the name is unique, so an existing file is never overwritten.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            fileCreated = true;
            var entry = new Entry { Request = request, TotalBytes = totalBytes, Path = path,
                StagedCap = stagedCap, Disk = disk };
            // TryAdd fails only when an entry already holds the id, but that entry can be removed
            // before TryGetValue runs, hence the loop.
            while (true)
            {
                if (_entries.TryAdd(request.Id, entry))
                {
                    added = true;
                    return (entry, false);
                }
                if (_entries.TryGetValue(request.Id, out var concurrent))
                    return (concurrent, true);
                // Gone between the two calls: retry the add.
            }
        }
        finally
        {
            if (!added)
            {
                // Only an added entry owns the file and the reservations.
                if (fileCreated)
                    try { File.Delete(path); } catch (Exception ex) { Telemetry.CaptureError("Could not delete an unused browse segment file.", ex); }
                try { stagedCap?.Dispose(); } catch (Exception ex) { Telemetry.CaptureError("Could not release a browse segment capacity reservation.", ex); }
                try { disk?.Dispose(); } catch (Exception ex) { Telemetry.CaptureError("Could not release a browse segment disk reservation.", ex); }
            }
        }
    }

    internal enum AppendOutcome { Appended, OffsetMismatch, Overflow, Empty }

    /// <summary>
    /// Appends one PUT chunk at the file's offset through <paramref name="body"/> in buffer-sized
    /// reads — nothing is held in memory beyond one read buffer. <paramref name="offset"/> must be
    /// exactly <see cref="Entry.ReceivedBytes"/>. A body that runs past the declared total or the
    /// 8 MB segment bound returns <see cref="AppendOutcome.Overflow"/>, and any append that does
    /// not complete truncates the file back to its last committed length.
    /// </summary>
    internal static async Task<AppendOutcome> AppendAsync(Entry entry, long offset, Stream body, CancellationToken ct)
    {
        // A mismatched offset returns before the file is opened, so the staged bytes stay as they
        // are.
        if (offset != entry.ReceivedBytes)
            return AppendOutcome.OffsetMismatch;
        // Bytes the declared total still allows. With a 20 MB total and 4 MB received, a chunk may
        // carry 8 MB, the segment bound; with 19 MB received, only 1 MB.
        var remaining = entry.TotalBytes - entry.ReceivedBytes;
        long written = 0;
        var committed = false;
        await using (var file = new FileStream(entry.Path, FileMode.Open, FileAccess.Write, FileShare.None,
            bufferSize: 64 * 1024, FileOptions.Asynchronous))
        {
            // Drop any bytes past the committed offset before writing.
            file.SetLength(entry.ReceivedBytes);
            file.Position = entry.ReceivedBytes;
            try
            {
                // One 64 KB buffer per append bounds memory whatever the body size.
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var read = await body.ReadAsync(buffer.AsMemory(), ct);
                    if (read == 0) break;
                    written += read;
                    // The check runs before the write, so no overflowing read reaches the file;
                    // returning here leaves committed false and the file is truncated.
                    if (written > remaining || written > 8 * 1024 * 1024)
                        return AppendOutcome.Overflow;
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // The flush comes before committed is set, so a failed flush also truncates back.
                await file.FlushAsync(ct);
                committed = true;
            }
            finally
            {
                // Truncate back to the committed offset so the file stays well formed for a retry.
                if (!committed)
                    file.SetLength(entry.ReceivedBytes);
            }
        }
        // An empty body succeeds at the file level but leaves ReceivedBytes unchanged.
        if (written == 0) return AppendOutcome.Empty;
        // Advanced only after the file is closed; the read-then-add is not atomic, so appends to
        // one entry must be kept apart by its Gate.
        entry.ReceivedBytes += written;
        return AppendOutcome.Appended;
    }

    /// <summary>
    /// Moves a deadline to <paramref name="now"/> plus <paramref name="window"/>, capped at the
    /// request's hard lifetime, and never earlier than <paramref name="current"/>.
    /// </summary>
    internal static DateTimeOffset SlideExpiry(DateTimeOffset current, DateTimeOffset createdAtUtc,
        DateTimeOffset now, TimeSpan window)
    {
        var windowDeadline = now + window;
        var lifetimeDeadline = createdAtUtc + BrowseFileSegmentsProtocol.MaxRequestLifetime;
        // With now T, window 5 min and current T+2 min, the result is T+5 min; with a lifetime
        // ceiling of T+3 min it is T+3 min.
        if (windowDeadline > lifetimeDeadline) windowDeadline = lifetimeDeadline;
        // A deadline already past the ceiling is kept, never shortened.
        return windowDeadline > current ? windowDeadline : current;
    }

    /// <summary>
    /// Slides the request's serving deadline forward, at most to the hard lifetime ceiling, when
    /// the request may still be extended.
    /// </summary>
    internal static bool TrySlideExpiry(BrowseRelayRequest request, bool stillHeld, DateTimeOffset now,
        TimeSpan window, TimeSpan requesterPresence)
    {
        if (!MayExtend(request, stillHeld, now, requesterPresence)) return false;
        request.ExpiresAtUtc = SlideExpiry(request.ExpiresAtUtc, request.CreatedAtUtc, now, window);
        return true;
    }

    /// <summary>
    /// Holds the serving deadline out to at least <paramref name="until"/>, under the same
    /// liveness guard as the slide.
    /// </summary>
    internal static bool TryHoldExpiryUntil(BrowseRelayRequest request, bool stillHeld, DateTimeOffset now,
        DateTimeOffset until, TimeSpan requesterPresence)
    {
        if (!MayExtend(request, stillHeld, now, requesterPresence)) return false;
        // Only moves forward; unlike SlideExpiry, until is not capped at the lifetime ceiling.
        if (until > request.ExpiresAtUtc) request.ExpiresAtUtc = until;
        return true;
    }

    /// <summary>
    /// Liveness guard shared by both deadline holds: held, not invalidated, unexpired, not a done
    /// request that already carries a result reason, and polled by its requester within
    /// <paramref name="requesterPresence"/>.
    /// </summary>
    private static bool MayExtend(BrowseRelayRequest request, bool stillHeld, DateTimeOffset now,
        TimeSpan requesterPresence)
    {
        // A done request without a reason code can still be extended; one with a reason code
        // cannot.
        return stillHeld && !request.IsInvalidated && request.ExpiresAtUtc > now
            && (request.Status != "done" || request.ReasonCode is null)
            && (now - request.LastRequesterPollUtc) <= requesterPresence;
    }

    /// <summary>
    /// Adds one second per MiB declared. A 100 MiB upload with a 2 min fetch window gets 2 min + 1
    /// min + 100 s = 4 min 40 s; a negative total counts as zero.
    /// </summary>
    internal static TimeSpan StagingWindow(long totalBytes, TimeSpan fetchWindow) =>
        fetchWindow + TimeSpan.FromMinutes(1)
        + TimeSpan.FromSeconds(Math.Max(0, totalBytes) / (1024.0 * 1024));

    /// <summary>
    /// Releases the staged file's capacity reservation once staging has ended (window elapsed or
    /// the file committed): committed and abandoned bytes must stop counting against the staged
    /// cap's reserved side.
    /// </summary>
    internal static void ReleaseStagedCap(Entry entry)
    {
        var cap = entry.StagedCap;
        // Cleared before disposing, so a later call, including the one in Remove, finds null and
        // does not release the reservation twice.
        entry.StagedCap = null;
        cap?.Dispose();
    }

    /// <summary>Removes an entry and deletes its file, releasing its capacity reservations. Idempotent.</summary>
    internal bool Remove(Entry entry)
    {
        // Removes only when the id still maps to this exact entry, so a stale entry cannot remove
        // a replacement; a second call returns false.
        if (!_entries.TryRemove(new KeyValuePair<string, Entry>(entry.Request.Id, entry))) return false;
        entry.Removed = true;
        // Each release sits in its own try so one failure does not skip the others.
        try { ReleaseStagedCap(entry); } catch (Exception ex) { Telemetry.CaptureError("Could not release a browse segment capacity reservation.", ex); }
        try { File.Delete(entry.Path); } catch (Exception ex) { Telemetry.CaptureError("Could not delete a browse segment file.", ex); }
        try { entry.Disk?.Dispose(); } catch (Exception ex) { Telemetry.CaptureError("Could not release a browse segment disk reservation.", ex); }
        entry.Disk = null;
        return true;
    }

    /// <summary>Removes entries whose request is no longer live.</summary>
    internal void Sweep()
    {
        // Enumerating a ConcurrentDictionary does not throw while entries are added or removed.
        foreach (var entry in _entries.Values)
        {
            // A cheap check without the gate; liveness is rechecked once the gate is held, since
            // it can change in between.
            if (_isLive(entry.Request)) continue;
            // A busy gate means the entry is being staged or served; the next pass catches it.
            if (entry.Gate.Wait(0))
                try { if (!_isLive(entry.Request)) Remove(entry); }
                finally { entry.Gate.Release(); }
        }
    }

    /// <summary>
    /// Only stops the timer; entries and their files stay.
    /// </summary>
    public void Dispose() => _sweepTimer?.Dispose();
}
