using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// An ordered ring of previous device ids, kept for retrying an enrolment the relay refused at its cap.
/// </summary>
/// <remarks>
/// <para>The ids live in a plain file beside the other launcher state so the choice survives an app
/// restart.</para>
/// <para>The file holds one id per line, most recently rejected first. Reading never throws - a missing or
/// unreadable file is an empty ring, because the escape hatch must never be the thing that breaks an
/// upload.</para>
/// </remarks>
internal static class PriorDeviceIdHistory
{
    internal const string FileName = "device-id-history";

    /// <summary>The most ids the ring keeps.</summary>
    internal const int Capacity = 8;

    /// <summary>How many previous ids a retry may try before giving up (bounds the retry's server load).</summary>
    internal const int MaxRetryCandidates = 2;

    internal static string DefaultPath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>The stored ids, most recent first. Never throws; unusable lines are dropped.</summary>
    internal static IReadOnlyList<string> Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return Array.Empty<string>();

            // Duplicates and unusable lines are dropped before Take, so a damaged file still
            // yields up to eight distinct ids in file order.
            return File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(IsUsableId)
                .Distinct(StringComparer.Ordinal)
                .Take(Capacity)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Records <paramref name="deviceId"/> as the newest rejected id (written atomically). Returns
    /// false when the id is unusable or the write itself failed.</summary>
    internal static bool Remember(string path, string deviceId)
    {
        var id = deviceId?.Trim();
        if (!IsUsableId(id))
            return false;

        var existing = Read(path);
        // Repeating the newest id is a no-op and skips the write.
        if (existing.Count > 0 && string.Equals(existing[0], id, StringComparison.Ordinal))
            return true; // already the newest entry - nothing to rewrite

        var next = new List<string> { id };
        next.AddRange(existing.Where(prior => !string.Equals(prior, id, StringComparison.Ordinal)));
        // With eight ids stored and a new one added, the ninth, which is the oldest, is dropped.
        if (next.Count > Capacity)
            next.RemoveRange(Capacity, next.Count - Capacity);

        // A unique temp name per call stops concurrent writers from clobbering each other's
        // half-written file, and the move replaces the old file in one step.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // Creates the launcher state folder on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(temp, next);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (Exception)
            {
                // Cleanup is best effort; an orphaned temp file never blocks an upload.
            }

            return false;
        }
    }

    /// <summary>Forgets <paramref name="deviceId"/> after a candidate retry proved it owns no server row.</summary>
    internal static bool Remove(string path, string deviceId)
    {
        var id = deviceId?.Trim();
        try
        {
            // A missing file or an empty id leaves nothing to forget, which counts as success.
            if (string.IsNullOrEmpty(id) || !File.Exists(path))
                return true;

            var existing = Read(path);
            if (!existing.Contains(id, StringComparer.Ordinal))
                return true;

            var next = existing.Where(prior => !string.Equals(prior, id, StringComparison.Ordinal)).ToList();
            // Deleting the file instead of writing an empty one keeps an empty ring the same as no
            // file.
            if (next.Count == 0)
            {
                File.Delete(path);
                return true;
            }

            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllLines(temp, next);
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception)
            {
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (Exception)
                {
                    // Cleanup is best effort.
                }

                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the history file. Returns false only when the deletion failed.
    /// </summary>
    internal static bool Clear(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The previous ids a capacity refusal permits one retry under: the ring's most recent entries, never the
    /// id the server just refused, capped at <see cref="MaxRetryCandidates"/>.
    /// </summary>
    internal static IReadOnlyList<string> RetryCandidates(IEnumerable<string> history, string? refusedId)
        => (history ?? Array.Empty<string>())
            .Select(id => id?.Trim() ?? string.Empty)
            .Where(IsUsableId)
            .Where(id => !string.Equals(id, refusedId?.Trim(), StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxRetryCandidates)
            .ToList();

    /// <summary>
    /// At most 128 characters with no whitespace or control characters, so one id always fits on
    /// one line of the file.
    /// </summary>
    private static bool IsUsableId(string id)
        => !string.IsNullOrWhiteSpace(id)
           && id.Length <= 128
           && !id.Any(char.IsWhiteSpace)
           && !id.Any(char.IsControl)
           && !AuthTokenService.IsPlaceholderDeviceId(id);
}
