using System.Security.Cryptography;
using VellaTor.Core.Storage;

/// <summary>
/// Helpers the start reads that nothing declared (branch srv-start).
/// </summary>
internal partial class Program
{
    /// <summary>
    /// A rate-limit permit from the environment variable <paramref name="name"/>: a positive
    /// integer, else <paramref name="fallback"/> (unset, non-numeric, zero or negative).
    /// </summary>
    internal static int EnvPermit(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var permit) && permit > 0
            ? permit
            : fallback;

    /// <summary>
    /// The lifecycle ledger's HMAC secret: kept in lifecycle-hmac.key under the storage root, so
    /// the pseudonymous subjects it writes stay the same across restarts. The first start writes
    /// 32 random bytes (hex) there.
    /// </summary>
    internal static string LoadOrCreateLifecycleHmacSecret(string storageRoot)
    {
        var path = Path.Combine(storageRoot, "lifecycle-hmac.key");
        if (File.Exists(path))
        {
            var stored = File.ReadAllText(path).Trim();
            if (stored.Length > 0)
            {
                return stored;
            }
        }

        Directory.CreateDirectory(storageRoot);
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, secret);
        return secret;
    }

    /// <summary>
    /// The retirement holds of a folder's relay payloads, one per payload blob (its file records'
    /// stored and delta blobs and its sync package objects): the blob, the folder owner whose
    /// quota the payload counts, and its size. Sizes come from <paramref name="preMeasured"/>,
    /// else from <see cref="FolderPayloadDeletionSizing"/>'s stored or fresh measurements (a
    /// missing blob counts 0); <paramref name="leasedBudget"/> bounds the time that measuring may
    /// take, and running over it throws
    /// <see cref="FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException"/> (carrying
    /// the lease's payload budget, since a cut-off run cannot count what it left). Without
    /// blob storage only the pre-measured sizes are held. An unknown folder has no holds.
    /// </summary>
    internal static async Task<IReadOnlyList<(string Key, string EnqueueSource, long Budget)>> MeasureFolderPayloadHoldsAsync(
        string dbPath,
        IBlobStorage? blobStorage,
        string folderId,
        IReadOnlyDictionary<string, long>? preMeasured,
        TimeSpan? leasedBudget)
    {
        var folder = await GetFolderAsync(dbPath, folderId);
        if (folder is null)
        {
            return [];
        }

        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        if (blobStorage is not null)
        {
            using var budget = leasedBudget is { } limit
                ? new CancellationTokenSource(limit)
                : new CancellationTokenSource();
            using var probeSlots = new SemaphoreSlim(FolderPayloadMeasureParallelism);
            FolderPayloadDeletionSizing.MeasurementRun run;
            try
            {
                run = await FolderPayloadDeletionSizing.MeasureAndPersistForDeletionAsync(
                    dbPath, blobStorage, folderId, probeSlots, FolderPayloadMeasureParallelism, budget.Token);
            }
            catch (OperationCanceledException) when (budget.IsCancellationRequested)
            {
                throw new FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException(
                    FolderPayloadDeletionSizing.LeasedMeasurementBudget);
            }

            foreach (var (blobName, size) in run.Sizes)
            {
                sizes[blobName] = size;
            }
        }

        if (preMeasured is not null)
        {
            foreach (var (blobName, size) in preMeasured)
            {
                sizes[blobName] = Math.Max(0, size);
            }
        }

        return sizes
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => (pair.Key, folder.UserId, pair.Value))
            .ToList();
    }

    /// <summary>How many payload probes a folder's hold measurement runs at once.</summary>
    private const int FolderPayloadMeasureParallelism = 4;
}
