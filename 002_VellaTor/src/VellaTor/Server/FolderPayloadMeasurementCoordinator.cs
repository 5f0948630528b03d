/*
 * Measures a folder's payload sizes in the background, at most one run per folder at a time.
 * Concurrent callers for the same folder share one task held in _inFlight until that run finishes.
 * The entry is then removed, so a later call measures again. EnsureFolderMeasuredAsync starts
 * RunAsync on the thread pool. RunAsync calls
 * FolderPayloadDeletionSizing.MeasureAndPersistForDeletionAsync with the shared semaphore and the
 * stopping token, logs the outcome, completes the shared task and clears the entry.
 * EnsureOwnedFoldersMeasuredAsync reads a user's folder ids and merges their results.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using VellaTor.Core.Storage;

namespace VellaTor.Server;

/// <summary>
/// Single-flight, off-request folder payload measurement.
/// </summary>
internal sealed class FolderPayloadMeasurementCoordinator
{
    private readonly string _dbPath;
    private readonly IBlobStorage _blobStorage;
    private readonly CancellationToken _stopping;
    private readonly bool _skipForTesting;
    /// <summary>
    /// Maps a folder id (ordinal comparison) to the task that every caller for that folder awaits
    /// while a run is in progress.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<IReadOnlyDictionary<string, long>>> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore with 16 slots, shared by every folder run and handed to each sizing call.
    /// </summary>
    private readonly SemaphoreSlim _probeSlots = new(16);

    public FolderPayloadMeasurementCoordinator(
        string dbPath,
        IBlobStorage blobStorage,
        CancellationToken stopping,
        bool skipForTesting = false)
    {
        _dbPath = dbPath;
        _blobStorage = blobStorage;
        _stopping = stopping;
        _skipForTesting = skipForTesting;
    }

    internal Task<IReadOnlyDictionary<string, long>> EnsureFolderMeasuredAsync(string folderId)
    {
        // The test path returns an empty, already-completed result without touching _inFlight.
        if (_skipForTesting)
            return Task.FromResult<IReadOnlyDictionary<string, long>>(
                new Dictionary<string, long>());

        // The loop repeats only when TryAdd loses a race. Another caller inserted a task between
        // the lookup and the add, so the next pass returns that caller's task.
        while (true)
        {
            if (_inFlight.TryGetValue(folderId, out var existing))
                return existing;

            // RunContinuationsAsynchronously keeps awaiting callers' continuations from running
            // inline on the thread that completes the task inside RunAsync.
            var done = new TaskCompletionSource<IReadOnlyDictionary<string, long>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_inFlight.TryAdd(folderId, done.Task))
                continue;

            // Suppressing flow stops the background run from capturing the caller's execution
            // context, such as AsyncLocal values. Disposing at the end of scope restores flow.
            using var suppressLaunchFlow = System.Threading.ExecutionContext.SuppressFlow();
            // The task is discarded; results and errors reach callers only through done.
            _ = Task.Run(() => RunAsync(folderId, done));

            return done.Task;
        }
    }

    /// <summary>
    /// Folders are awaited one after another, so one failing folder's exception ends the whole
    /// call. Each key keeps its largest size. For example, {k:10} and {k:7, j:3} merge to {k:10,
    /// j:3}.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, long>> EnsureOwnedFoldersMeasuredAsync(
        string userId)
    {
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        var folderIds = await FolderPayloadDeletionSizing.ReadOwnedFolderIdsAsync(
            _dbPath, userId, CancellationToken.None);
        foreach (var folderId in folderIds)
        {
            var measurements = await EnsureFolderMeasuredAsync(folderId);
            foreach (var measurement in measurements)
                sizes[measurement.Key] = Math.Max(
                    sizes.GetValueOrDefault(measurement.Key), measurement.Value);
        }
        return sizes;
    }

    private async Task RunAsync(
        string folderId,
        TaskCompletionSource<IReadOnlyDictionary<string, long>> done)
    {
        var startedAt = Stopwatch.GetTimestamp();
        try
        {
            var result = await FolderPayloadDeletionSizing.MeasureAndPersistForDeletionAsync(
                _dbPath, _blobStorage, folderId, _probeSlots,
                16, _stopping);
            // A log line is written only when at least one measurement was made.
            if (result.Measurements > 0)
            {
                Serilog.Log.Information(
                    "Folder deletion pre-measure: folder={FolderId} measured={Measured} elapsedMs={ElapsedMs}",
                    folderId, result.Measurements,
                    (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            }
            done.TrySetResult(result.Sizes);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex,
                "Folder deletion pre-measure failed: folder={FolderId} elapsedMs={ElapsedMs}",
                folderId, (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            // The exception reaches every caller awaiting this folder's shared task.
            done.TrySetException(ex);
        }
        finally
        {
            // The key-and-value overload removes the entry only if it still holds this run's task.
            // After removal, the next call for the folder starts a fresh measurement.
            _inFlight.TryRemove(
                new KeyValuePair<string, Task<IReadOnlyDictionary<string, long>>>(
                    folderId, done.Task));
        }
    }
}
