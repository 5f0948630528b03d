using System.Collections.Concurrent;

namespace VellaTor.Core.Status;

/// <summary>
/// Tracks transfer delivery state and fires events so all interfaces can update.
/// </summary>
public sealed class DeliveryTracker
{
    private readonly ConcurrentDictionary<string, DeliveryProgress> _transfers = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<(DateTimeOffset Time, long Bytes)>> _progressSamples = new();

    /// <summary>Fired whenever a tracked transfer's delivery status changes.</summary>
    public event Action<string, DeliveryProgress>? OnStatusChanged;

    /// <summary>Register a new transfer for tracking.</summary>
    public void TrackTransfer(string transferId, string fileName, long sizeBytes,
        string sourceDevice, string targetDevice)
    {
        // Chunk count here is only an estimate from a fixed size; 100000 bytes gives ceil(100000 /
        // 65536) = 2 chunks.
        var chunkSize = 65536L; // 64 KiB default
        var totalChunks = sizeBytes > 0
            ? (int)Math.Ceiling(sizeBytes / (double)chunkSize)
            : 0;

        var progress = new DeliveryProgress
        {
            Phase = DeliveryPhase.Queued,
            FileName = fileName,
            FileSizeBytes = sizeBytes,
            BytesTransferred = 0,
            TotalChunks = totalChunks,
            ChunksCompleted = 0,
            TransferRateBytesPerSec = 0,
            StartedAt = DateTimeOffset.UtcNow,
            SourceDeviceName = sourceDevice,
            TargetDeviceName = targetDevice
        };

        // Re-tracking an existing id overwrites its progress and resets its rate samples.
        _transfers[transferId] = progress;
        _progressSamples[transferId] = new ConcurrentQueue<(DateTimeOffset, long)>();

        OnStatusChanged?.Invoke(transferId, progress);
    }

    /// <summary>Update the phase of a transfer (e.g. Queued → Uploading).</summary>
    public void UpdatePhase(string transferId, DeliveryPhase phase)
    {
        // Updates for unknown or already removed ids are ignored silently, as in every update
        // method below.
        if (!_transfers.TryGetValue(transferId, out var current))
            return;

        // Records are replaced rather than mutated, so readers holding an earlier snapshot never
        // see it change.
        var updated = current with { Phase = phase };
        _transfers[transferId] = updated;
        OnStatusChanged?.Invoke(transferId, updated);
    }

    /// <summary>Update progress with chunk/byte counts and compute transfer rate.</summary>
    public void UpdateProgress(string transferId, int chunksCompleted, long bytesTransferred)
    {
        if (!_transfers.TryGetValue(transferId, out var current))
            return;

        var now = DateTimeOffset.UtcNow;

        // Track samples for rate calculation
        var samples = _progressSamples.GetOrAdd(transferId, _ => new ConcurrentQueue<(DateTimeOffset, long)>());
        samples.Enqueue((now, bytesTransferred));

        // Keep only last 5 seconds of samples
        var cutoff = now.AddSeconds(-5);
        // Only samples from the last 5 seconds feed the rate, so it follows recent speed rather
        // than the whole-transfer average.
        while (samples.TryPeek(out var oldest) && oldest.Time < cutoff)
            samples.TryDequeue(out _);

        // Compute rate from samples
        var rate = 0L;
        // With one sample there is no interval, so the rate stays 0 and the formatter omits it.
        if (samples.Count >= 2)
        {
            var items = samples.ToArray();
            var first = items[0];
            var last = items[^1];
            var elapsed = (last.Time - first.Time).TotalSeconds;
            // Samples with identical timestamps give zero elapsed time and would divide by zero.
            if (elapsed > 0)
                rate = (long)((last.Bytes - first.Bytes) / elapsed);
        }

        var updated = current with
        {
            ChunksCompleted = chunksCompleted,
            BytesTransferred = bytesTransferred,
            TransferRateBytesPerSec = Math.Max(0, rate)
        };

        _transfers[transferId] = updated;
        OnStatusChanged?.Invoke(transferId, updated);
    }

    /// <summary>Mark a transfer as successfully delivered.</summary>
    public void MarkCompleted(string transferId)
    {
        if (!_transfers.TryGetValue(transferId, out var current))
            return;

        var updated = current with
        {
            Phase = DeliveryPhase.Completed,
            CompletedAt = DateTimeOffset.UtcNow,
            BytesTransferred = current.FileSizeBytes,
            ChunksCompleted = current.TotalChunks
        };

        _transfers[transferId] = updated;
        OnStatusChanged?.Invoke(transferId, updated);
    }

    /// <summary>Mark a transfer as failed with a human-readable reason.</summary>
    public void MarkFailed(string transferId, string reason)
    {
        if (!_transfers.TryGetValue(transferId, out var current))
            return;

        var updated = current with
        {
            Phase = DeliveryPhase.Failed,
            CompletedAt = DateTimeOffset.UtcNow,
            FailureReason = reason
        };

        _transfers[transferId] = updated;
        OnStatusChanged?.Invoke(transferId, updated);
    }

    /// <summary>Get the current delivery progress for a specific transfer.</summary>
    public DeliveryProgress? GetStatus(string transferId)
    {
        return _transfers.TryGetValue(transferId, out var p) ? p : null;
    }

    /// <summary>Get all active (non-terminal) transfers.</summary>
    public IReadOnlyList<DeliveryProgress> GetActiveTransfers()
    {
        return _transfers.Values
            .Where(p => !p.IsTerminal)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>Get recent transfers including completed ones, ordered by most recent activity.</summary>
    public IReadOnlyList<DeliveryProgress> GetRecentTransfers(int count = 20)
    {
        return _transfers.Values
            .OrderByDescending(p => p.CompletedAt ?? p.StartedAt ?? DateTimeOffset.MinValue)
            .Take(count)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>Remove transfers that completed or failed before the specified age.</summary>
    public void RemoveOlderThan(TimeSpan age)
    {
        var cutoff = DateTimeOffset.UtcNow - age;
        foreach (var kvp in _transfers)
        {
            var timestamp = kvp.Value.CompletedAt ?? kvp.Value.StartedAt;
            // Active transfers are also removed once their start time is older than the cutoff.
            if (timestamp is { } ts && ts < cutoff)
            {
                _transfers.TryRemove(kvp.Key, out _);
                // Samples are dropped together with the transfer so the two maps stay keyed alike.
                _progressSamples.TryRemove(kvp.Key, out _);
            }
        }
    }
}
