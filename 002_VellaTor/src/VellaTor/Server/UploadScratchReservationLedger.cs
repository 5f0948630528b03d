/*
 * Reserves disk space for in-flight uploads against each filesystem volume's free space. The
 * factory maps three byte counts onto fixed roots (multipart temp, storage temp, local blob),
 * dropping zero amounts, and hands them to the ledger. The ledger resolves each path to its volume
 * and sums the bytes per volume. Under one lock, it admits a request only if bytes already held,
 * plus the new bytes, plus a low-water reserve fit in that volume's free space. Each admitted
 * request becomes a reservation object that can be resized in place and returns its bytes to the
 * ledger on Dispose or finalization.
 */
namespace VellaTor.Server;

internal sealed class UploadScratchReservationFactory
{
    private readonly UploadScratchReservationLedger _ledger;
    private readonly string _multipartTempRoot;
    private readonly string _storageTempRoot;
    private readonly string _localBlobRoot;
    private readonly bool _hasLocalBlobStorage;

    public bool HasLocalBlobStorage => _hasLocalBlobStorage;

    public UploadScratchReservationFactory(
        UploadScratchReservationLedger ledger,
        string storageRoot,
        string localBlobRoot,
        bool hasLocalBlobStorage,
        string? multipartTempRoot = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _storageTempRoot = Path.GetFullPath(storageRoot);
        _localBlobRoot = Path.GetFullPath(localBlobRoot);
        _hasLocalBlobStorage = hasLocalBlobStorage;
        // An explicit argument wins, then the ASPNETCORE_TEMP variable. A missing or empty value
        // falls back to the system temp path.
        var configuredMultipartRoot = !string.IsNullOrWhiteSpace(multipartTempRoot)
            ? multipartTempRoot
            : Environment.GetEnvironmentVariable("ASPNETCORE_TEMP");
        _multipartTempRoot = Path.GetFullPath(string.IsNullOrEmpty(configuredMultipartRoot)
            ? Path.GetTempPath()
            : configuredMultipartRoot);
    }

    public UploadScratchReservation? TryReserve(
        long multipartBodyBytes,
        long storageTempBytes,
        long localBlobBytes)
    {
        var allocations = BuildAllocations(multipartBodyBytes, storageTempBytes, localBlobBytes);
        // An all-zero request builds no allocations and returns null without consulting the
        // ledger, just like a rejection.
        return allocations.Count == 0 ? null : _ledger.TryReserve(allocations);
    }

    /// <summary>
    /// Resizes immediately before body I/O.  A null result rejects the upload
    /// before it can occupy additional capacity.
    /// </summary>
    public UploadScratchReservation? TryReserveForBodyTransfer(
        long multipartBodyBytes,
        long storageTempBytes,
        long localBlobBytes)
    {
        var reservation = TryReserve(multipartBodyBytes, storageTempBytes, localBlobBytes);
        if (reservation is null)
            return null;
        // All three amounts are first admitted together as a check that later stages will fit,
        // then the hold shrinks to the multipart body alone. For example, (100, 50, 50) with every
        // root on one volume must fit 200 bytes plus the reserve, and then holds 100.
        if (!TryResize(reservation, multipartBodyBytes, 0, 0))
        {
            // Disposing returns the full admitted amount when the shrink fails.
            reservation.Dispose();
            return null;
        }
        return reservation;
    }

    /// <summary>
    /// Reserves one concrete scratch path.
    /// </summary>
    public UploadScratchReservation? TryReservePath(
        string path,
        long bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        // Zero bytes yields null, the same result as a rejection.
        return bytes == 0
            ? null
            : _ledger.TryReserve((path, bytes));
    }

    public bool TryResize(
        UploadScratchReservation reservation,
        long multipartBodyBytes,
        long storageTempBytes,
        long localBlobBytes)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        return reservation.TryResize(
            BuildAllocations(multipartBodyBytes, storageTempBytes, localBlobBytes));
    }

    private List<(string Path, long Bytes)> BuildAllocations(
        long multipartBodyBytes,
        long storageTempBytes,
        long localBlobBytes)
    {
        if (multipartBodyBytes < 0 || storageTempBytes < 0 || localBlobBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(multipartBodyBytes));

        var allocations = new List<(string Path, long Bytes)>(3);
        if (multipartBodyBytes > 0)
            allocations.Add((_multipartTempRoot, multipartBodyBytes));
        if (storageTempBytes > 0)
            allocations.Add((_storageTempRoot, storageTempBytes));
        // The blob root is counted only when local blob storage is enabled; otherwise
        // localBlobBytes is ignored.
        if (_hasLocalBlobStorage && localBlobBytes > 0)
            allocations.Add((_localBlobRoot, localBlobBytes));
        return allocations;
    }
}

/// <summary>
/// Tracks uncommitted upload scratch bytes per filesystem volume and holds a
/// configurable free-space floor above the reserved bytes.
/// </summary>
public sealed class UploadScratchReservationLedger : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Bytes held per volume key. A volume whose total reaches zero is removed, so entries are
    /// always positive.
    /// </summary>
    private readonly Dictionary<string, long> _reservedByVolume;
    /// <summary>
    /// Free space that must stay unreserved on a volume beyond all holds.
    /// </summary>
    private readonly long _lowWaterReserveBytes;
    private readonly Func<string, string> _volumeResolver;
    private readonly Func<string, long> _availableFreeSpaceResolver;
    private bool _disposed;

    public UploadScratchReservationLedger(
        long lowWaterReserveBytes,
        Func<string, string>? volumeResolver = null,
        Func<string, long>? availableFreeSpaceResolver = null)
    {
        if (lowWaterReserveBytes < 0) throw new ArgumentOutOfRangeException(nameof(lowWaterReserveBytes));
        _lowWaterReserveBytes = lowWaterReserveBytes;
        _volumeResolver = volumeResolver ?? ResolveVolume;
        _availableFreeSpaceResolver = availableFreeSpaceResolver ?? ReadAvailableFreeSpace;
        // Volume keys compare case-insensitively on Windows and ordinally elsewhere, matching
        // VolumeComparer.
        _reservedByVolume = new Dictionary<string, long>(VolumeComparer);
    }

    /// <summary>
    /// Atomically adds the requested scratch bytes to each affected volume.
    /// A reservation is accepted only when the committed bytes after those
    /// bytes are admitted, plus the low-water reserve, still fit in that
    /// filesystem's actual free space.
    /// </summary>
    public UploadScratchReservation? TryReserve(
        IEnumerable<(string Path, long Bytes)> allocations)
    {
        // Negative bytes, a blank path, an unresolvable volume, overflow or an all-zero request
        // all yield null.
        if (!TryAggregate(allocations, allowEmpty: false, out var requested)
            || requested.Count == 0)
        {
            return null;
        }

        // A new reservation replaces nothing, so every requested byte counts as growth in CanFit
        // and TryApplyDelta.
        var replaced = new Dictionary<string, long>(VolumeComparer);
        UploadScratchReservation? reservation;

        // Check and apply share the lock, so two concurrent requests cannot both pass against the
        // same free space.
        lock (_gate)
        {
            if (_disposed || !CanFit(requested, replaced))
                return null;
            if (!TryApplyDelta(replaced, requested))
                return null;
        }

        // The reservation keeps per-volume totals, not paths.
        reservation = new UploadScratchReservation(this, requested);
        return reservation;
    }

    /// <summary>Ergonomic overload for callers with few typed allocations.</summary>
    public UploadScratchReservation? TryReserve(params (string Path, long Bytes)[] allocations)
        => TryReserve((IEnumerable<(string Path, long Bytes)>)allocations);

    private static StringComparer VolumeComparer
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private bool TryAggregate(
        IEnumerable<(string Path, long Bytes)>? allocations,
        bool allowEmpty,
        out Dictionary<string, long> totals)
    {
        totals = new Dictionary<string, long>(VolumeComparer);
        if (allocations is null)
            return false;
        try
        {
            // Paths on one volume are summed; ("/tmp/a", 10) and ("/tmp/b", 5) on the same volume
            // give 15. Zero-byte entries are skipped before the path is checked, so a blank path
            // with zero bytes passes.
            foreach (var (path, bytes) in allocations)
            {
                if (bytes < 0) return false;
                if (bytes == 0) continue;
                if (string.IsNullOrWhiteSpace(path)) return false;

                var fullPath = Path.GetFullPath(path);
                var volume = _volumeResolver(fullPath);
                if (string.IsNullOrWhiteSpace(volume)) return false;
                var combinedBytes = totals.TryGetValue(volume, out var existing) ? existing : 0;
                totals[volume] = checked(combinedBytes + bytes);
            }
        }
        catch (Exception)
        {
            return false;
        }

        // allowEmpty lets a resize request zero bytes, which releases everything the reservation
        // holds.
        return allowEmpty || totals.Count > 0;
    }

    private bool CanFit(
        IReadOnlyDictionary<string, long> requested,
        IReadOnlyDictionary<string, long> replaced)
    {
        try
        {
            // Volumes present only in replaced drop to zero and need no check. For example:
            // reserved 300 (100 of it this reservation's), request 150, reserve 50, gives
            // committed 200 and required 400, compared with free space.
            foreach (var (volume, requestedBytes) in requested)
            {
                var replacedBytes = replaced.TryGetValue(volume, out var replacing) ? replacing : 0;
                var reservedBytes = _reservedByVolume.TryGetValue(volume, out var reserved) ? reserved : 0;
                // A hold larger than the ledger's total is treated as inconsistent and rejected.
                if (reservedBytes < replacedBytes) return false;

                var committedBytes = reservedBytes - replacedBytes;
                // Shrinking or unchanged amounts always fit; only growth is checked against free
                // space.
                if (requestedBytes <= replacedBytes) continue;

                var requiredFreeSpace = checked(committedBytes + requestedBytes + _lowWaterReserveBytes);
                var availableFreeSpace = _availableFreeSpaceResolver(volume);
                // A negative value from the free-space resolver rejects the request.
                if (availableFreeSpace < 0 || requiredFreeSpace > availableFreeSpace)
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    private bool TryApplyDelta(
        IReadOnlyDictionary<string, long> replaced,
        IReadOnlyDictionary<string, long> requested)
    {
        var affectedVolumes = new HashSet<string>(VolumeComparer);
        affectedVolumes.UnionWith(replaced.Keys);
        affectedVolumes.UnionWith(requested.Keys);

        // All new totals are computed before any is written, so a failure on one volume leaves the
        // ledger untouched.
        var updated = new Dictionary<string, long>(VolumeComparer);
        try
        {
            foreach (var volume in affectedVolumes)
            {
                var replacedBytes = replaced.TryGetValue(volume, out var replacing) ? replacing : 0;
                var requestedBytes = requested.TryGetValue(volume, out var requesting) ? requesting : 0;
                var reservedBytes = _reservedByVolume.TryGetValue(volume, out var reserved) ? reserved : 0;
                if (reservedBytes < replacedBytes) return false;

                updated[volume] = checked(reservedBytes - replacedBytes + requestedBytes);
            }
        }
        catch (OverflowException) { return false; }

        foreach (var (volume, bytes) in updated)
        {
            if (bytes == 0)
                _reservedByVolume.Remove(volume);
            else
                _reservedByVolume[volume] = bytes;
        }
        return true;
    }

    internal bool TryAggregateForReservation(
        IEnumerable<(string Path, long Bytes)> allocations,
        out Dictionary<string, long> totals)
        => TryAggregate(allocations, allowEmpty: true, out totals);

    /// <summary>
    /// current is the reservation's present holds, so its own bytes are not counted twice when it
    /// grows.
    /// </summary>
    internal bool TryResize(
        IReadOnlyDictionary<string, long> current,
        IReadOnlyDictionary<string, long> requested)
    {
        lock (_gate)
            return !_disposed
                && CanFit(requested, current)
                && TryApplyDelta(current, requested);
    }

    /// <summary>
    /// Subtracting the holds against an empty request removes them. After Dispose this is a no-op,
    /// since the map was already cleared.
    /// </summary>
    internal void Release(IReadOnlyDictionary<string, long> reservation)
    {
        lock (_gate)
        {
            if (_disposed) return;
            TryApplyDelta(reservation, new Dictionary<string, long>(VolumeComparer));
        }
    }

    /// <summary>
    /// After disposal every reserve and resize fails and releases are ignored.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _reservedByVolume.Clear();
        }
    }

    private static long ReadAvailableFreeSpace(string volume)
        => new DriveInfo(volume).AvailableFreeSpace;

    /// <summary>
    /// Picks the drive whose root is the longest match for the path, so a mount nested under
    /// another root wins. With the path "/mnt/data/x", the drive "/mnt/data/" beats "/". Requiring
    /// an exact match or a separator-terminated prefix stops "/mnt/data2" matching "/mnt/data".
    /// </summary>
    private static string ResolveVolume(string fullPath)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        DriveInfo? best = null;
        var bestLength = -1;

        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = Path.GetFullPath(drive.Name);
            var rootWithSeparator = Path.EndsInDirectorySeparator(root)
                ? root
                : root + Path.DirectorySeparatorChar;
            if (!string.Equals(fullPath, root, comparison)
                && !fullPath.StartsWith(rootWithSeparator, comparison))
                continue;

            if (root.Length > bestLength)
            {
                best = drive;
                bestLength = root.Length;
            }
        }
        return best?.Name ??
            throw new IOException("No filesystem volume matches the scratch path.");
    }
}

public sealed class UploadScratchReservation : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Null once released; read under _gate before any use.
    /// </summary>
    private UploadScratchReservationLedger? _ledger;
    /// <summary>
    /// Per-volume totals currently recorded in the ledger for this reservation.
    /// </summary>
    private Dictionary<string, long>? _holds;

    internal UploadScratchReservation(
        UploadScratchReservationLedger ledger,
        Dictionary<string, long> holds)
    {
        _ledger = ledger;
        _holds = holds;
    }

    public bool TryResize(IEnumerable<(string Path, long Bytes)> allocations)
    {
        UploadScratchReservationLedger? ledger;
        lock (_gate)
            ledger = _ledger;
        // Aggregation runs outside the lock because it may call the volume and path resolvers.
        if (ledger is null || !ledger.TryAggregateForReservation(allocations, out var requested))
            return false;

        lock (_gate)
        {
            // ReferenceEquals confirms no Dispose happened since the first read. The ledger lock
            // is taken inside this one, the same order DisposeCore uses.
            if (ReferenceEquals(_ledger, ledger) && ledger.TryResize(_holds!, requested))
            {
                // On failure the old holds stay in place in both objects.
                _holds = requested;
                return true;
            }
        }
        return false;
    }

    /// <summary>Ergonomic overload for callers with few typed allocations.</summary>
    public bool TryResize(params (string Path, long Bytes)[] allocations)
        => TryResize((IEnumerable<(string Path, long Bytes)>)allocations);

    public void Dispose()
    {
        DisposeCore();
        GC.SuppressFinalize(this);
    }

    private void DisposeCore()
    {
        lock (_gate)
        {
            var ledger = _ledger;
            if (ledger is null) return;
            // Clearing the ledger first makes a second Dispose or the finalizer a no-op.
            _ledger = null;
            ledger.Release(_holds!);
        }
    }

    ~UploadScratchReservation()
    {
        // Returns bytes for a reservation that was never disposed. Exceptions are swallowed
        // because they must not escape a finalizer.
        try { DisposeCore(); } catch { }
    }
}
