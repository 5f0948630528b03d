using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// Cheap evidence that a file still holds the content last synced, so a scan need not hash it: the
/// recorded size and write time, and a content sample (SHA-256 over the length and three 64 KiB
/// windows at the start, middle and end). A timestamp-preserving rewrite passes the size/time match
/// but not the sample.
/// </summary>
internal static class ScanFingerprint
{
    private const int WindowBytes = 64 * 1024;
    private const int MaxSampleWorkers = 4;
    private static readonly SemaphoreSlim SampleWorkers = new(MaxSampleWorkers, MaxSampleWorkers);

    /// <summary>Recorded size and write time both equal the file's now.</summary>
    internal static bool CheapMatch(long? recordedSize, long? recordedTicks, long size, long ticks)
        => recordedSize == size && recordedTicks == ticks;

    /// <summary>Size and time match and the recorded sample equals the fresh one (a missing sample never matches).</summary>
    internal static bool Unchanged(
        long? recordedSize,
        long? recordedTicks,
        string? recordedSample,
        long size,
        long ticks,
        string? sample)
        => CheapMatch(recordedSize, recordedTicks, size, ticks)
            && recordedSample is not null
            && sample is not null
            && string.Equals(recordedSample, sample, StringComparison.Ordinal);

    /// <summary>The sample of the first <paramref name="length" /> bytes of <paramref name="path" />; null when it cannot be read.</summary>
    internal static string? TryComputeSample(string path, long length)
    {
        try
        {
            return ComputeSample(path, length, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The sample read on one of a few background workers, given up after
    /// <paramref name="timeout" /> so one slow file cannot stall a scan; null when every worker is
    /// busy, the read times out or fails (the caller then hashes the file).
    /// </summary>
    internal static async Task<string?> TryComputeSampleAsync(
        string path,
        long length,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var start = TryStart(path, length, cancellationToken);
        if (start.Status == SampleWorkerStartStatus.Saturated || start.Task is null)
            return null;
        try
        {
            return await start.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            Console.WriteLine("[sync] " + new FileSampleTimeoutException(path, timeout).Message);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static SampleWorkerStartResult TryStart(string path, long length, CancellationToken cancellationToken)
    {
        if (!SampleWorkers.Wait(0, cancellationToken))
            return new SampleWorkerStartResult(SampleWorkerStartStatus.Saturated, null);
        var task = Task.Run(() =>
        {
            try
            {
                return ComputeSample(path, length, cancellationToken);
            }
            finally
            {
                SampleWorkers.Release();
            }
        }, CancellationToken.None);
        return new SampleWorkerStartResult(SampleWorkerStartStatus.Started, task);
    }

    private static string ComputeSample(string path, long length, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, WindowBytes);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(length));
        var buffer = new byte[WindowBytes];
        foreach (var offset in new[] { 0L, Math.Max(0L, length / 2 - WindowBytes / 2), Math.Max(0L, length - WindowBytes) }.Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = (int)Math.Min(WindowBytes, Math.Max(0L, length - offset));
            stream.Position = offset;
            var read = stream.ReadAtLeast(buffer.AsSpan(0, count), count, throwOnEndOfStream: false);
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
