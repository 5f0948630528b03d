using System.Text.Json;

namespace VellaTor.Launcher.Cross;

    /// <summary>
    /// Remembers, per share link id, the device-local material of a link this device created:
    /// the full url (with its decryption fragment), the source path, the original file name and
    /// size. The server's summary never carries these secrets, so the Transfers list and the
    /// Manage links rows read them from here (<see cref="ShareLinkLocalContent"/>).
    ///
    /// Kept in its own file beside <see cref="SentFileLocalStore"/>, with the same shape: a
    /// bounded, insertion-ordered map, one lock over cache and file, and a cache that
    /// <see cref="InvalidateCache"/> drops when the account's local stores move.
    /// </summary>
    internal sealed class ShareLinkLocalStore
    {
        /// <summary>One remembered link. ToString prints no member values (the url holds a key).</summary>
        internal sealed record Entry(
            string Url,
            string SourcePath,
            string OriginalFileName,
            long PlainSizeBytes,
            string? AccountScope = null,
            string? ServerUrl = null,
            string? OperationId = null,
            string? NoteText = null)
        {
            public override string ToString() => "ShareLinkLocalStore.Entry";
        }

        // Bounded like the sent-files store: links older than this many recordings are forgotten.
        private const int MaxEntries = 400;

        /// <summary>One lock guards every cache and file, so a Record cannot interleave with a read.</summary>
        private static readonly object Gate = new();
        private static readonly Dictionary<string, Dictionary<string, Entry>> Caches = new(StringComparer.Ordinal);

        private readonly string? _path;

        /// <summary>The store in the launcher's home (<c>VELLATOR_HOME</c>-aware).</summary>
        public ShareLinkLocalStore() { }

        /// <summary>A store at an explicit path, for example a journal in another home.</summary>
        public ShareLinkLocalStore(string path) => _path = Path.GetFullPath(path);

        private string FilePath => _path ?? LauncherRuntimeOptions.GetVellaTorPath("share-links-local.json");

        /// <summary>The remembered entry for <paramref name="linkId"/> in this store, or <c>null</c>.</summary>
        public Entry? Find(string linkId)
        {
            if (string.IsNullOrWhiteSpace(linkId))
                return null;
            lock (Gate)
            {
                return Load(FilePath).TryGetValue(linkId, out var entry) ? entry : null;
            }
        }

        /// <summary>The remembered entry in the launcher's home store, or <c>null</c> when this device never recorded one.</summary>
        public static Entry? TryGet(string linkId) => new ShareLinkLocalStore().Find(linkId);

        /// <summary>
        /// Called once a share link was created, while the source still lives at
        /// <paramref name="sourcePath"/>. Returns whether the entry reached the file.
        /// </summary>
        public static bool Record(
            string linkId,
            string url,
            string sourcePath,
            string originalFileName,
            long plainSizeBytes,
            string? accountScope = null,
            string? serverUrl = null,
            string? operationId = null,
            string? noteText = null)
        {
            // Blank ids or urls are not stored: a row without them could not be reopened anyway.
            if (string.IsNullOrWhiteSpace(linkId) || string.IsNullOrWhiteSpace(url))
                return false;

            var path = new ShareLinkLocalStore().FilePath;
            lock (Gate)
            {
                var map = Load(path);
                map[linkId] = new Entry(url, sourcePath ?? string.Empty, originalFileName ?? string.Empty,
                    plainSizeBytes, accountScope, serverUrl, operationId, noteText);
                if (map.Count > MaxEntries)
                {
                    // A dictionary with no removals enumerates in insertion order, so this drops
                    // the oldest first; rebuilding afterwards keeps later inserts out of freed slots.
                    foreach (var stale in map.Keys.Take(map.Count - MaxEntries).ToList())
                        map.Remove(stale);
                    map = new Dictionary<string, Entry>(map, StringComparer.Ordinal);
                }
                return Save(path, map);
            }
        }

        /// <summary>Drops the in-memory copies so the next read goes back to the files.</summary>
        internal static void InvalidateCache()
        {
            lock (Gate)
            {
                Caches.Clear();
            }
        }

        private static Dictionary<string, Entry> Load(string path)
        {
            if (Caches.TryGetValue(path, out var cached))
                return cached;
            Dictionary<string, Entry> map;
            try
            {
                map = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path))
                        ?? new Dictionary<string, Entry>(StringComparer.Ordinal)
                    : new Dictionary<string, Entry>(StringComparer.Ordinal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable or corrupt file is treated as empty; the next Record overwrites it.
                map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            }
            Caches[path] = map;
            return map;
        }

        private static bool Save(string path, Dictionary<string, Entry> map)
        {
            // The cache is updated before the write, so lookups in this process still see the
            // entry even if saving to disk fails.
            Caches[path] = map;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (dir is not null)
                    Directory.CreateDirectory(dir);
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(map));
                File.Move(temp, path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
