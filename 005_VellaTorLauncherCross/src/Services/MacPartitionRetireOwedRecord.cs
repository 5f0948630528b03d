using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// macOS keychain partitions whose retirement failed at account teardown and is still owed: one
/// entry per enrollment fingerprint, with the account it belonged to and the keychain slots listed
/// for it. The startup retry and a returning account's sign-in read it; nothing secret is kept,
/// only fingerprints, account ids and slot names.
/// </summary>
internal static class MacPartitionRetireOwedRecord
{
    internal const string FileName = "mac-partition-retire-owed.json";

    internal static string DefaultPath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>One owed retirement.</summary>
    internal sealed record Entry(
        [property: JsonPropertyName("fingerprint")] string Fingerprint,
        [property: JsonPropertyName("accountId")] string AccountId);

    private sealed record StoredEntry(
        [property: JsonPropertyName("fingerprint")] string? Fingerprint,
        [property: JsonPropertyName("accountId")] string? AccountId,
        [property: JsonPropertyName("slots")] List<string>? Slots);

    /// <returns>The owed entries; empty when there is no record, null when it cannot be read.</returns>
    internal static IReadOnlyList<Entry>? ReadAt(string path)
        => ReadStored(path)?
            .Select(stored => new Entry(stored.Fingerprint!, stored.AccountId!))
            .ToArray();

    /// <returns>The listed slots per fingerprint; null when the record cannot be read.</returns>
    internal static IReadOnlyDictionary<string, IReadOnlyCollection<string>>? ReadSlotsAt(string path)
    {
        var stored = ReadStored(path);
        if (stored is null)
        {
            return null;
        }

        // A fingerprint owed by two accounts keeps the union of their listed slots.
        var slots = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
        foreach (var group in stored.GroupBy(entry => entry.Fingerprint!, StringComparer.Ordinal))
        {
            slots[group.Key] = group
                .SelectMany(entry => entry.Slots ?? [])
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        return slots;
    }

    /// <summary>The slots listed for <paramref name="fingerprint"/>; none when it has no listing.</summary>
    internal static IReadOnlyCollection<string> SlotsOf(
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> slots, string fingerprint)
        => slots.TryGetValue(fingerprint, out var listed) ? listed : Array.Empty<string>();

    /// <summary>
    /// Records one owed retirement; an entry already recorded for the same fingerprint and account
    /// counts as recorded. True only when the entry reads back.
    /// </summary>
    internal static bool TryAdd(string path, string fingerprint, string accountId, IEnumerable<string>? slots)
    {
        if (string.IsNullOrWhiteSpace(fingerprint) || string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        var entry = new Entry(fingerprint.Trim(), accountId.Trim());
        lock (Gate)
        {
            var current = ReadStored(path);
            // An unreadable record is not overwritten from nothing.
            if (current is null)
            {
                return false;
            }
            if (!current.Any(stored => Matches(stored, entry)))
            {
                current.Add(new StoredEntry(entry.Fingerprint, entry.AccountId,
                    (slots ?? []).Where(slot => !string.IsNullOrWhiteSpace(slot)).Distinct(StringComparer.Ordinal).ToList()));
                if (!Write(path, current))
                {
                    return false;
                }
            }
            return ReadStored(path)?.Any(stored => Matches(stored, entry)) == true;
        }
    }

    /// <summary>
    /// Removes <paramref name="entry"/>. True when it is gone afterwards (also when it was never
    /// there); the last removal deletes the file.
    /// </summary>
    internal static bool Remove(string path, Entry entry)
    {
        lock (Gate)
        {
            var current = ReadStored(path);
            if (current is null)
            {
                return false;
            }
            var remaining = current.Where(stored => !Matches(stored, entry)).ToList();
            if (remaining.Count == current.Count)
            {
                return true;
            }
            if (remaining.Count == 0)
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return Write(path, remaining);
        }
    }

    private static bool Matches(StoredEntry stored, Entry entry) =>
        string.Equals(stored.Fingerprint, entry.Fingerprint, StringComparison.Ordinal)
        && string.Equals(stored.AccountId, entry.AccountId, StringComparison.Ordinal);

    private static List<StoredEntry>? ReadStored(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }
            var stored = JsonSerializer.Deserialize<List<StoredEntry>>(File.ReadAllText(path)) ?? [];
            // Entries without a fingerprint or account cannot be retired or matched; they are dropped.
            return stored
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Fingerprint) && !string.IsNullOrWhiteSpace(entry.AccountId))
                .ToList();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool Write(string path, IReadOnlyList<StoredEntry> entries)
    {
        // Written to a unique temp file and renamed over the record, so a crash leaves the old
        // record or the whole new one.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, entries);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
            return true;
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
            return false;
        }
    }

    private static readonly object Gate = new();
}
