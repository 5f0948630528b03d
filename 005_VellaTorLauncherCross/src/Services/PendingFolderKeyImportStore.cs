/*
 * Keeps a per-device list of folder-key imports that are not yet validated, one row per folder, in
 * memory and mirrored to a JSON file. The constructor loads the file once. Record and Clear change
 * the list under a lock and then rewrite the whole file through a temporary file. Read or write
 * failures are logged and the store keeps working from memory, so a broken file costs persistence
 * but not operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One row in the durable pending list. <see cref="Reason"/> is the
/// FolderKeyImportOutcome name (e.g. "AwaitingWrap", "Unavailable", "InvalidWrap").
/// Held only while the folder is not Validated.
/// </summary>
internal sealed record PendingFolderKeyImport(
    string FolderId,
    string Reason,
    string ObservedAtUtc);

/// <summary>
/// Durable, per-device, append/update list of folders whose folder-key import is
/// not yet Validated. Entries stay silent across restart until something tries
/// and fails. A successful validation removes its entry. There is no timer,
/// heartbeat, or persisted cursor; recording is bounded to one entry per folder.
/// </summary>
internal sealed class PendingFolderKeyImportStore
{
    /// <summary>
    /// Uses the launcher's pending-folder-keys.json path. The internal constructor accepts any
    /// path, and an empty or blank path keeps the store memory-only.
    /// </summary>
    public PendingFolderKeyImportStore() : this(
        LauncherRuntimeOptions.GetVellaTorPath("pending-folder-keys.json"))
    {
    }

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Guarded by _gate after construction; All copies it and Contains scans it inside the lock.
    /// </summary>
    private List<PendingFolderKeyImport> _items;

    internal PendingFolderKeyImportStore(string path)
    {
        _path = path;
        _items = Load(path);
    }

    public IReadOnlyList<PendingFolderKeyImport> All()
    {
        lock (_gate)
        {
            // Returns a copy so callers can enumerate it while Record or Clear change the list.
            return [.. _items];
        }
    }

    public bool Contains(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        lock (_gate)
        {
            return _items.Any(x => string.Equals(x.FolderId, folderId, StringComparison.Ordinal));
        }
    }

    public void Record(string folderId, FolderKeyImportOutcome outcome, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        lock (_gate)
        {
            // Removing any existing row first keeps at most one row per folder and moves the
            // updated row to the end of the list.
            _items.RemoveAll(x => string.Equals(x.FolderId, folderId, StringComparison.Ordinal));
            // The "O" round-trip format keeps the offset and full tick precision of the
            // observation time.
            _items.Add(new PendingFolderKeyImport(folderId, outcome.ToString(), nowUtc.ToString("O")));
            Save();
        }
    }

    public bool Clear(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        lock (_gate)
        {
            // Skips the file rewrite when no row matched, and the false result tells the caller
            // nothing changed.
            if (_items.RemoveAll(x => string.Equals(x.FolderId, folderId, StringComparison.Ordinal)) == 0)
            {
                return false;
            }

            Save();
            return true;
        }
    }

    internal static string Serialize(IEnumerable<PendingFolderKeyImport> items) =>
        JsonSerializer.Serialize(items.ToList(), WriteOptions);

    internal static List<PendingFolderKeyImport> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<PendingFolderKeyImport>>(json,
                ReadOptions) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list instead of an exception, and a literal null
            // document also becomes empty through the ?? above.
            return [];
        }
    }

    private static List<PendingFolderKeyImport> Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return [];
        }

        try
        {
            return File.Exists(path) ? Deserialize(File.ReadAllText(path)) : [];
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E",
                $"pending folder-key state could not be read ({ex.GetType().Name}); starting empty");
            return [];
        }
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a uniquely named sibling and then moving it over the target means the
            // target is only ever replaced by a fully written file.
            var tempPath = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tempPath, Serialize(_items));
                File.Move(tempPath, _path, overwrite: true);
            }
            catch
            {
                // The staging file is deleted before rethrowing, so failed saves do not leave .tmp
                // files beside the target.
                try { File.Delete(tempPath); } catch { /* Best-effort staging cleanup. */ }
                throw;
            }
        }
        catch (Exception ex)
        {
            // The in-memory change is already applied, so it stays visible for this process even
            // though it was not persisted.
            DiagLog.Warn("E2E",
                $"pending folder-key state could not be saved ({ex.GetType().Name}); it is process-scoped this run");
        }
    }

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };
}
