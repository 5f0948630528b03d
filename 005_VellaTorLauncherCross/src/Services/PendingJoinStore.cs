/*
 * Persists one pending device join as a JSON file so polling can resume after a restart. Save
 * writes a uniquely named temporary file, flushes it to disk and moves it over the store, first
 * sweeping leftover temporaries that are a day old. Load and Clear log failures and carry on.
 * ReadForCancellation instead returns Absent, Ready or Unavailable.
 */
using VellaTor.Core.Diagnostics;

using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

public static class PendingJoinStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private static string StorePath => LauncherRuntimeOptions.GetVellaTorPath("pending-join.json");

    internal enum CancellationLoadStatus
    {
        Absent,
        Ready,
        Unavailable
    }

    public static bool Save(PendingJoinRecord record)
    {
        // The 32-hex-digit "N" Guid suffix is exactly the form SweepStaleTemporaryFiles checks for
        // before deleting.
        var temporary = StorePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            SweepStaleTemporaryFiles(StorePath, DateTimeOffset.UtcNow);
            var directory = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // CreateNew throws if the name already exists, so an existing file is never
            // overwritten, and FileShare.None keeps other openers out until disposal.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, record, WriteOptions);
                stream.Flush(flushToDisk: true);
            }
            // Only after the flush does the temporary replace the store, and until then the
            // previous pending-join.json is untouched.
            NativeReceiveDurability.MoveReplaceDurably(temporary, StorePath);
            return true;
        }
        catch (Exception ex)
        {
            // Removes the temporary on failure, and if that also fails the sweep deletes it once
            // it is a day old.
            try { File.Delete(temporary); } catch { }
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "JOIN",
                "could not persist pending join (" + ex.GetType().Name + ")");
            Telemetry.CaptureNotice(
                "A pending device join could not be saved locally; polling can continue only in this process.",
                "launcher-join",
                "pending-join-save-failed");
            return false;
        }
    }

    internal static void SweepStaleTemporaryFiles(string storePath, DateTimeOffset now)
    {
        // [HRC-RENEWAL-ATTEN-003] Joins are polled for at most 30 minutes; one day retains full
        // restart recovery while preventing crash-era pending writes from accumulating forever.
        try
        {
            var directory = Path.GetDirectoryName(storePath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }
            var prefix = Path.GetFileName(storePath) + ".tmp-";
            foreach (var path in Directory.EnumerateFiles(directory, prefix + "*", SearchOption.TopDirectoryOnly))
            {
                var suffix = Path.GetFileName(path)[prefix.Length..];
                // A file is kept unless its suffix is a 32-character "N" Guid, it is neither a
                // directory nor a reparse point, and it was last written at least one day before
                // now. For example, with now at noon, a temporary written at noon the day before
                // or earlier is deleted.
                if (suffix.Length != 32
                    || !Guid.TryParseExact(suffix, "N", out _)
                    || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
                    || File.GetLastWriteTimeUtc(path) > now.UtcDateTime.AddDays(-1))
                {
                    continue;
                }
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "JOIN",
                "could not clean stale pending join temporary files (" + ex.GetType().Name + ")");
            Telemetry.CaptureNotice(
                "Stale pending device join temporary files could not be removed.",
                "launcher-join",
                "pending-join-temporary-cleanup-failed");
        }
    }

    internal static (CancellationLoadStatus Status, PendingJoinRecord? Record) LoadForCancellation()
        => ReadForCancellation(StorePath);

    internal static (CancellationLoadStatus Status, PendingJoinRecord? Record) ReadForCancellation(string path)
    {
        // [HRC-RELAY-028] [HRC-RENEWAL-ATTEN-003] Ownership cancellation (reparse/non-file) must
        // surface as unavailable, never as evidence that no join is pending.
        try
        {
            // Reading attributes first makes a missing file or directory throw the not-found
            // exceptions mapped to Absent below.
            _ = File.GetAttributes(path);
            var record = JsonSerializer.Deserialize<PendingJoinRecord>(File.ReadAllText(path), ReadOptions);
            // Ready needs a non-blank request ID and poll token and a server URL that
            // RelayEndpointResolver accepts, so a parsed but incomplete record is Unavailable, not
            // Absent.
            return record is not null
                && !string.IsNullOrWhiteSpace(record.JoinRequestId)
                && !string.IsNullOrWhiteSpace(record.PollToken)
                && RelayEndpointResolver.TryCreateCapabilityUri(record.ServerUrl, out _)
                    ? (CancellationLoadStatus.Ready, record)
                    : (CancellationLoadStatus.Unavailable, null);
        }
        catch (FileNotFoundException)
        {
            return (CancellationLoadStatus.Absent, null);
        }
        catch (DirectoryNotFoundException)
        {
            return (CancellationLoadStatus.Absent, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return (CancellationLoadStatus.Unavailable, null);
        }
    }

    public static PendingJoinRecord? Load()
    {
        SweepStaleTemporaryFiles(StorePath, DateTimeOffset.UtcNow);
        try
        {
            if (!File.Exists(StorePath))
            {
                return null;
            }

            // Unlike ReadForCancellation, fields are not validated, and a JSON null yields null.
            return JsonSerializer.Deserialize<PendingJoinRecord>(File.ReadAllText(StorePath), ReadOptions);
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("JOIN", "could not read pending join: " + ex.Message);
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("JOIN", "could not clear pending join: " + ex.Message);
        }
    }
}
