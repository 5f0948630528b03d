/*
 * Keeps pending folder staging records in one JSON file as a list, which is keyed by FolderId in
 * memory. Every public call reloads the whole file through LoadAll, and Save and Remove then
 * rewrite the whole list through WriteAll, so each change is an unlocked read-modify-write. Read
 * and write failures are logged, not thrown.
 */
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Durable record for a sender folder staged before the recipient's private Transfer-Assurance v2 binding exists.
/// [HRC-BATCH-CAP] This record is launcher-local recovery state, never relay-visible plaintext.
/// </summary>
public static class PendingFolderStagingStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private static string StorePath => LauncherRuntimeOptions.GetVellaTorPath("pending-folder-staging.json");

    private static Dictionary<string, PendingFolderStagingRecord> LoadAll()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return new Dictionary<string, PendingFolderStagingRecord>(StringComparer.Ordinal);
            }

            var records = JsonSerializer.Deserialize<List<PendingFolderStagingRecord>>(
                File.ReadAllText(StorePath),
                ReadOptions) ?? [];
            var map = new Dictionary<string, PendingFolderStagingRecord>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                // Records with a blank FolderId are dropped, and for a duplicate ID the later
                // entry wins because the indexer overwrites.
                if (!string.IsNullOrWhiteSpace(record.FolderId))
                {
                    map[record.FolderId] = record;
                }
            }

            return map;
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("JOIN", "could not read pending folder staging: " + ex.Message);
            return new Dictionary<string, PendingFolderStagingRecord>(StringComparer.Ordinal);
        }
    }

    private static void WriteAll(Dictionary<string, PendingFolderStagingRecord> map)
    {
        try
        {
            var directory = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var records = new List<PendingFolderStagingRecord>(map.Values);
            // File.WriteAllText replaces the contents directly, without the temporary-file swap
            // that PendingJoinStore.Save uses.
            File.WriteAllText(StorePath, JsonSerializer.Serialize(records, WriteOptions));
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("JOIN", "could not persist pending folder staging: " + ex.Message);
        }
    }

    public static void Save(PendingFolderStagingRecord record)
    {
        // A blank ID is ignored, since LoadAll would drop such a record on the next read anyway.
        if (string.IsNullOrWhiteSpace(record.FolderId))
        {
            return;
        }

        var map = LoadAll();
        map[record.FolderId] = record;
        WriteAll(map);
    }

    public static PendingFolderStagingRecord? Get(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return null;
        }

        return LoadAll().TryGetValue(folderId, out var record) ? record : null;
    }

    public static IReadOnlyList<PendingFolderStagingRecord> All() => new List<PendingFolderStagingRecord>(LoadAll().Values);

    /// <summary>Forget a staging record after its batch committed (or its private folder no longer exists).</summary>
    public static void Remove(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        var map = LoadAll();
        // The file is rewritten only when the ID was present, so removing an unknown folder writes
        // nothing.
        if (map.Remove(folderId))
        {
            WriteAll(map);
        }
    }
}
