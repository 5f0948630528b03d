using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A local obligation to re-certify an identity-key replacement at the relay.
///
/// These files are deliberately not private data and need not be hashed,
/// encrypted, or chained. They hold nothing but the ids of the accounts that
/// still owe that certification, one per line.
/// </summary>
internal static class AccountKeyResetPendingRecord
{
    internal const string FileName = "account-key-reset-pending";

    internal static string DefaultPath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <returns>null when the file exists but cannot be read.</returns>
    internal static IReadOnlyList<string>? ReadAt(string path) => ReadAt(path, out _);

    /// <param name="malformed">
    /// True when the file held any line that could not be an account id —
    /// control characters, or anything longer than an id can be. Those are
    /// dropped rather than retried.
    /// </param>
    internal static IReadOnlyList<string>? ReadAt(string path, out bool malformed)
    {
        malformed = false;
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<string>();
            }

            // Blank lines are skipped before the credibility check, so they never set malformed.
            var lines = File.ReadAllLines(path, Encoding.UTF8)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
            // An id over 256 characters or with any control character counts as not credible and
            // is dropped, not retried.
            var credible = lines
                .Where(line => line.Length <= 256
                    && !line.Any(char.IsControl))
                .ToArray();
            malformed = credible.Length != lines.Length;
            // Duplicates collapse with an ordinal compare, so "A" and "a" stay as two entries.
            return credible.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (Exception)
        {
            // Null means unreadable, unlike a missing file, which reads as empty; callers refuse
            // to write over a file they could not read.
            return null;
        }
    }

    internal static bool TryAdd(string path, string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        accountId = accountId.Trim();
        lock (Gate)
        {
            // The read and the write both happen under Gate, so two adders cannot each write a
            // list missing the other's id.
            var current = ReadAt(path);
            if (current is null)
            {
                return false;
            }
            if (current.Contains(accountId, StringComparer.Ordinal))
            {
                return true;
            }

            // Write swallows its own failures, so success is judged only by reading the id back.
            Write(path, current.Append(accountId).ToArray());
            var after = ReadAt(path);
            return after is not null && after.Contains(accountId, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// All-or-nothing under the same lock as <see cref="TryAdd"/> and
    /// <see cref="RemoveWhere"/>: a caller that recorded one id at a time could
    /// die between the writes and leave only half a signal. The missing ids are
    /// added in a single write, and the result is true only when all of them
    /// read back afterward.
    /// </summary>
    internal static bool TryAddAll(string path, IReadOnlyCollection<string> lines)
    {
        // One blank id rejects the whole batch before anything is written, which keeps the
        // all-or-nothing rule.
        if (lines.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        var normalized = lines.Select(line => line.Trim()).ToArray();
        lock (Gate)
        {
            var current = ReadAt(path);
            if (current is null)
            {
                return false;
            }

            var missing = normalized
                .Where(line => !current.Contains(line, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (missing.Length == 0)
            {
                return true;
            }

            Write(path, current.Concat(missing).ToArray());
            var after = ReadAt(path);
            // Every requested id, including ones already present, must read back for the batch to
            // count.
            return after is not null && normalized.All(line => after.Contains(line, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Removes every entry the predicate matches.
    /// Removing the last entry deletes the file: an empty record is the same
    /// state as no record at all, and a predicate that matched nothing leaves
    /// it untouched.
    /// </summary>
    internal static void RemoveWhere(string path, Func<string, bool> match)
    {
        lock (Gate)
        {
            var current = ReadAt(path);
            // An unreadable file is left alone rather than rewritten from nothing.
            if (current is null || !current.Any(match))
            {
                return;
            }

            var remaining = current.Where(line => !match(line)).ToArray();
            if (remaining.Length == 0)
            {
                // A failed delete is ignored, so the ids stay owed and are removed on a later
                // pass.
                try { File.Delete(path); }
                catch (Exception) { }
                return;
            }

            Write(path, remaining);
        }
    }

    internal static void Remove(string path, string accountId) => RemoveWhere(path,
        id => string.Equals(id, accountId, StringComparison.Ordinal));

    private static void Write(string path, IReadOnlyList<string> accounts)
    {
        // A unique temp name with CreateNew keeps two writers from sharing one temp file.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(string.Join('\n', accounts) + "\n");
                stream.Write(bytes, 0, bytes.Length);
                // Flushed to disk before the rename, so a crash leaves either the old list or the
                // whole new one, never a torn file.
                stream.Flush(flushToDisk: true);
            }

            // The rename replaces the target in one step; a failure leaves the old file and
            // removes the temp.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception)
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception) { }
        }
    }

    // The recovery loop and the UI thread can both be near this file.
    private static readonly object Gate = new();
}
