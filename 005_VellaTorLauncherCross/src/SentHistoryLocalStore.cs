/*
 * Keeps a size-capped local JSON copy of sent transfers, keyed by transfer id and tagged with an
 * owning account, relay and device, so that one owner's rows can be replaced or read without
 * touching other owners' rows. ReplaceForOwner drops the current owner's rows, adds the new page
 * with note text cleared, trims to the newest entries and writes only when the result changed.
 * ForOwner filters the same map. Both run under one lock and share a lazily loaded cache that Save
 * replaces and that InvalidateCache and RewriteExclusive clear. Account ids are compared after
 * resolving them through an alias table stored beside the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

internal static class SentHistoryLocalStore
{
    internal const string FileName = "sent-history-local.json";
    /// <summary>
    /// The cap covers the whole map across all owners, not each owner separately.
    /// </summary>
    internal const int MaxEntries = 200;
    private static readonly object Gate = new();
    /// <summary>
    /// Null means not loaded yet. Save replaces it with the new map even when the disk write then
    /// fails.
    /// </summary>
    private static Dictionary<string, SentHistoryEntry>? _cache;
    /// <summary>
    /// Limits the failure notice to the first write in a run of failures. The next successful write
    /// clears it.
    /// </summary>
    private static bool _writeFailing;
    /// <summary>
    /// Rises on every save, cache drop and reset, so callers can compare two readings to detect a
    /// change.
    /// </summary>
    private static long _version;

    internal static string? PathOverride { get; set; }
    internal static long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// Reads the alias table from disk on each call without taking the lock, and returns it
    /// untyped.
    /// </summary>
    internal static object? AliasStamp()
    {
        return Aliases();
    }

    private static string FilePath => PathOverride
        ?? LauncherRuntimeOptions.GetVellaTorPath(FileName);

    public static void ReplaceForOwner(TransferOperationContext context, IEnumerable<ManualTransferDto> page)
    {
        // Without an owner, relay and device, rows could not be attributed, so nothing is written.
        if (context.OwnerAccountId is null || context.OwnerRelay is null ||
            string.IsNullOrWhiteSpace(context.DeviceId))
            return;
        lock (Gate)
        {
            var map = Load();
            var aliases = Aliases();
            var owner = Resolve(aliases, context.OwnerAccountId);
            // Keeps every row the current owner does not own. Dropping the owner's old rows means
            // a transfer missing from the new page disappears.
            var active = map.Where(pair => !Owns(aliases, owner, context, pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            foreach (var transfer in page)
            {
                if (!string.IsNullOrWhiteSpace(transfer.Id))
                {
                    // A same-id row under another owner is overwritten here, and the note text is
                    // never stored.
                    active[transfer.Id] = new SentHistoryEntry(
                        owner, context.OwnerRelay, context.DeviceId.Trim(), transfer with { NoteText = null });
                }
            }
            if (active.Count > MaxEntries)
            {
                // Newest first by CreatedAtUtc in ordinal text order, which follows time order
                // only for uniformly formatted timestamps. For example, 250 rows become 200, and
                // the 50 oldest go regardless of owner.
                active = active.OrderByDescending(pair => pair.Value.Transfer.CreatedAtUtc, StringComparer.Ordinal)
                    .Take(MaxEntries)
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            }
            // Compares with Equals key by key, so an unchanged page causes no write and no version
            // bump.
            if (SameContent(map, active))
                return;
            Save(active);
        }
    }

    public static IReadOnlyList<ManualTransferDto> ForOwner(TransferOperationContext context)
    {
        if (context.OwnerAccountId is null || context.OwnerRelay is null ||
            string.IsNullOrWhiteSpace(context.DeviceId))
            return Array.Empty<ManualTransferDto>();
        lock (Gate)
        {
            var aliases = Aliases();
            var owner = Resolve(aliases, context.OwnerAccountId);
            // Returns a new list, but the transfer objects are the ones held in the cache.
            return Load().Values
                .Where(entry => Owns(aliases, owner, context, entry))
                .Select(entry => entry.Transfer)
                .ToList();
        }
    }

    private static bool Owns(
        IReadOnlyDictionary<string, string> aliases,
        string owner,
        TransferOperationContext context,
        SentHistoryEntry entry)
    {
        // The account matches after alias resolution and ignoring case. The stored relay is
        // trimmed and its trailing slash removed, then compared ignoring case with
        // context.OwnerRelay as given. The device is trimmed and compared case-sensitively. So a
        // stored relay ending in a slash still matches the same relay without one.
        return entry.Transfer is not null &&
               !string.IsNullOrWhiteSpace(entry.OwnerAccountId) &&
               string.Equals(Resolve(aliases, entry.OwnerAccountId), owner, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(entry.RelayBaseUrl?.Trim().TrimEnd('/'), context.OwnerRelay, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(entry.OwnerDeviceId?.Trim(), context.DeviceId.Trim(), StringComparison.Ordinal);
    }

    private static string Resolve(IReadOnlyDictionary<string, string> aliases, string accountId)
    {
        // Uses the alias target when one exists, otherwise the trimmed id itself.
        return AccountLocalStoreCustody.ResolveOwnerAlias(aliases, accountId) ?? accountId.Trim();
    }

    private static IReadOnlyDictionary<string, string> Aliases()
    {
        // The alias table is read from the directory that holds the history file, so PathOverride
        // moves it too.
        return AccountLocalStoreCustody.ReadOwnerAliases(
            Path.GetDirectoryName(Path.GetFullPath(FilePath)));
    }

    private static bool SameContent(
        Dictionary<string, SentHistoryEntry> a,
        Dictionary<string, SentHistoryEntry> b)
    {
        return a.Count == b.Count && a.All(pair =>
            b.TryGetValue(pair.Key, out var other) &&
            Equals(pair.Value, other));
    }

    private static Dictionary<string, SentHistoryEntry> Load()
    {
        // The cached map is returned by reference, which is why ReplaceForOwner builds a new map
        // instead of editing it.
        if (_cache is not null) return _cache;
        try
        {
            var path = FilePath;
            // A missing file or a JSON null both yield an empty map.
            var data = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, SentHistoryEntry>>(
                    File.ReadAllText(path)) ?? new Dictionary<string, SentHistoryEntry>(StringComparer.Ordinal)
                : new Dictionary<string, SentHistoryEntry>(StringComparer.Ordinal);
            _cache = data;
            // Rebuilds with an ordinal key comparer, because the deserialized dictionary uses the
            // default one. It also drops unusable rows and normalizes the rest.
            _cache = _cache.Where(pair => IsUsable(pair.Value))
                .ToDictionary(pair => pair.Key, pair => Normalize(pair.Value), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Core.Diagnostics.Telemetry.CaptureNotice(
                "The local sent-history copy could not be read; it is rebuilt from the next sent page",
                "transfers-refresh", "sent-history-local-unreadable", ex.GetType().Name);
            // After a failed read the cache starts empty, so the next changed save overwrites the
            // file with only the new page's rows.
            _cache = new Dictionary<string, SentHistoryEntry>(StringComparer.Ordinal);
        }
        return _cache;
    }

    private static SentHistoryEntry Normalize(SentHistoryEntry entry)
    {
        // Null sender and receiver device ids are loaded as empty strings.
        return entry with
        {
            Transfer = entry.Transfer with
            {
                SenderDeviceId = entry.Transfer.SenderDeviceId ?? "",
                ReceiverDeviceId = entry.Transfer.ReceiverDeviceId ?? ""
            }
        };
    }

    private static bool IsUsable(SentHistoryEntry entry)
    {
        // The null-conditional tolerates null values that JSON can produce.
        var transfer = entry?.Transfer;
        return transfer is not null &&
               !string.IsNullOrWhiteSpace(transfer.Id) &&
               !string.IsNullOrWhiteSpace(transfer.OriginalFileName) &&
               !string.IsNullOrWhiteSpace(transfer.Status) &&
               !string.IsNullOrWhiteSpace(transfer.CreatedAtUtc) &&
               !string.IsNullOrWhiteSpace(transfer.ExpiresAtUtc);
    }

    private static void Save(Dictionary<string, SentHistoryEntry> map)
    {
        // Cache and version change before the write, so in-memory reads reflect the new map even
        // if the write fails.
        _cache = map;
        Interlocked.Increment(ref _version);
        var path = FilePath;
        // A unique temp name beside the target, written and flushed to disk before it is moved
        // over the real file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(
                       temp,
                       FileMode.Create,
                       FileAccess.Write,
                       FileShare.None))
            {
                JsonSerializer.Serialize(stream, map);
                stream.Flush(flushToDisk: true);
            }
            NativeReceiveDurability.MoveReplaceDurably(temp, path);
            _writeFailing = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write leaves the previous on-disk copy in place (the temp file is removed
            // below); the next successful write backfills the state.
            if (!_writeFailing)
            {
                _writeFailing = true;
                Core.Diagnostics.Telemetry.CaptureNotice(
                    "The local sent-history copy could not be written; paused transfers may show no sent rows",
                    "transfers-refresh", "sent-history-local-unwritable", ex.GetType().Name);
            }
        }
        finally
        {
            // After a successful move the temp file no longer exists. Delete errors are ignored so
            // cleanup cannot hide the outcome.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (IOException)
            {
            }
        }
    }

    internal static void InvalidateCache()
    {
        lock (Gate)
        {
            // The next Load rereads the file.
            _cache = null;
            Interlocked.Increment(ref _version);
        }
    }

    internal static T RewriteExclusive<T>(Func<T> rewrite)
    {
        // The lock is re-entrant, so the callback may call ForOwner or ReplaceForOwner. Clearing
        // the cache before and after makes loads inside the callback, and reads after it, go to
        // disk.
        lock (Gate)
        {
            _cache = null;
            Interlocked.Increment(ref _version);
            try
            {
                return rewrite();
            }
            finally
            {
                _cache = null;
                Interlocked.Increment(ref _version);
            }
        }
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _cache = null;
            _writeFailing = false;
            Interlocked.Increment(ref _version);
        }
    }
}

/// <summary>
/// The stored shape of each JSON value. Record equality drives SameContent.
/// </summary>
internal sealed record SentHistoryEntry(
    string OwnerAccountId,
    string RelayBaseUrl,
    string OwnerDeviceId,
    ManualTransferDto Transfer);
