using System.Text.Json;

namespace VellaTor.Launcher.Cross;

    /// <summary>
    /// Remembers, per absolute transfer id, a path on this device where the file's bytes are
    /// already known to live.
    ///
    /// Why this exists, and why it is a separate store from the folder mirror: the folder
    /// mirror is the engine's authoritative index of folder state (REQ-07, device-keyed), but
    /// it is modelled entirely around folders — it has no notion of a path outside a
    /// configured folder. A *local* send's bytes already live at a user-chosen path that is
    /// in no folder at all. Registering that path as a folder to get a row would fake a
    /// folder relationship that does not exist and, because a registration queues a sync,
    /// would copy the whole parent directory out. O8-28-H1 was briefly tempted to push
    /// exactly that by mapping "create a single-file folder" on the server side; this store
    /// is the desktop half of keeping the mapping one-to-one.
    ///
    /// Lives in its own file so a bug here cannot touch the engine's folder index.
    /// </summary>
    internal static class SentFileLocalStore
    {
        // Bounded so an untouched helper does not grow this forever. A user realistically
        // "returns" to recent sends; the server reaps its own index at 7 days (FileIndex.js).
        private const int MaxEntries = 400;
        /// <summary>
        /// One lock guards both the cache and the file, so a Record cannot interleave with a read
        /// or a RewriteExclusive.
        /// </summary>
        private static readonly object Gate = new();
        private static Dictionary<string, string>? _cache;

        /// <summary>Test seam. Null means the real per-user path.</summary>
        internal static string? PathOverride { get; set; }

        private static string FilePath
            => PathOverride ?? LauncherRuntimeOptions.GetVellaTorPath("sent-files-local.json");

        /// <summary>Called right after the send command succeeds, while the bytes still live at <paramref name="sourcePath"/>.</summary>
        public static void Record(string? transferId, string? sourcePath)
        {
            // Blank ids or paths are ignored rather than stored, so TryGet never has to tell an
            // empty key from a missing one.
            if (string.IsNullOrWhiteSpace(transferId) || string.IsNullOrWhiteSpace(sourcePath))
                return;

            lock (Gate)
            {
                var map = Load();
                map[transferId] = sourcePath;
                // With 401 entries after an insert, Take(1) drops the single oldest key.
                // Overwriting an existing id keeps its original position, so a re-sent id is not
                // treated as newer.
                if (map.Count > MaxEntries)
                {
                    // A dictionary with no removals enumerates in insertion order, so this drops
                    // the oldest first; rebuilding afterwards keeps later inserts out of freed slots.
                    foreach (var stale in map.Keys.Take(map.Count - MaxEntries).ToList())
                        map.Remove(stale);
                    map = new Dictionary<string, string>(map, StringComparer.Ordinal);
                }
                Save(map);
            }
        }

        /// <summary>The remembered source path, or <c>null</c> when this device never recorded one.</summary>
        public static string? TryGet(string? transferId)
        {
            if (string.IsNullOrWhiteSpace(transferId))
                return null;
            lock (Gate)
            {
                return Load().TryGetValue(transferId, out var path) ? path : null;
            }
        }

        private static Dictionary<string, string> Load()
        {
            // After the first load the file is not read again until the cache is dropped, so edits
            // made by another process stay unseen until then.
            if (_cache is not null)
                return _cache;
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                    return _cache = new Dictionary<string, string>(StringComparer.Ordinal);
                // A file containing the JSON literal null deserializes to null, which falls back
                // to an empty map below.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                // A map read from the file uses the default comparer rather than the explicit
                // ordinal one; for string keys both compare ordinally.
                return _cache = loaded ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch
            {
                // An unreadable or corrupt file is treated as empty, and the next Record
                // overwrites it.
                return _cache = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        private static void Save(Dictionary<string, string> map)
        {
            // The cache is updated before the write, so lookups in this process still see the
            // entry even if saving to disk fails.
            _cache = map;
            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                if (dir is not null)
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonSerializer.Serialize(map));
            }
            catch
            {
                // A send that could not be recorded simply cannot be returned once its
                // source disappears — the same outcome as today, never worse.
            }
        }

        /// <summary>Drops the in-memory copy so the next read goes back to the file.</summary>
        internal static void InvalidateCache()
        {
            lock (Gate)
            {
                _cache = null;
            }
        }

        /// <summary>
        /// Runs <paramref name="rewrite"/> while holding the store's lock, with the in-memory
        /// copy dropped before and after so no stale map outlives the rewrite.
        /// </summary>
        internal static T RewriteExclusive<T>(Func<T> rewrite)
        {
            lock (Gate)
            {
                _cache = null;
                try
                {
                    // Clearing the cache on both sides forces the next Load to reread whatever the
                    // rewrite left on disk, even if it throws.
                    return rewrite();
                }
                finally
                {
                    _cache = null;
                }
            }
        }

        internal static void ResetForTests()
        {
            lock (Gate)
            {
                _cache = null;
            }
        }
    }
