namespace VellaTor.Agent;

/// <summary>
/// Where the time of staging one local file went (waiting for its path lock, pinning the input,
/// hashing, copying it into the object store). Reported as a metrics line when staging was slow
/// (one second or more) or when VELLATOR_VERBOSE_STAGING_TIMING is set.
/// </summary>
internal static class UploadStagingTiming
{
    private const long SlowMs = 1000;

    internal static void Report(
        long totalMs,
        long lockWaitMs,
        long snapshotMs,
        long hashMs,
        long inlineContentMs,
        bool enqueueOnly,
        long sizeBytes)
    {
        if (totalMs < SlowMs && Environment.GetEnvironmentVariable("VELLATOR_VERBOSE_STAGING_TIMING") is not ("1" or "true"))
            return;
        Console.WriteLine(
            $"[sync][METRICS] staging total={totalMs}ms lock={lockWaitMs}ms snapshot={snapshotMs}ms hash={hashMs}ms " +
            $"object={inlineContentMs}ms size={sizeBytes} mode={(enqueueOnly ? "enqueue" : "upload")}");
    }
}
