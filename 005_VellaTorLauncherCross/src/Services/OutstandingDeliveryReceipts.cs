using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-account, per-device set of delivery receipts the launcher is still waiting on. Keeps only
/// the outstanding transfer ids, scoped by account and device, so a device change or account
/// sign-in can drop what is no longer reachable via <see cref="RetainScope"/>.
/// </summary>
internal sealed class OutstandingDeliveryReceipts
{
    public const int Capacity = 50;
    public const int AbsentPollsBeforeDrop = 3;

    private sealed class Entry
    {
        public Entry(string scope, string id) { Scope = scope; Id = id; }
        public string Scope { get; }
        public string Id { get; }
        public int AbsentPolls { get; set; }
    }

    /// <summary>
    /// Both parts are trimmed and null becomes empty, so a null and a blank id give the same scope,
    /// e.g. " a " and null give "a|".
    /// </summary>
    public static string Scope(string? accountId, string? deviceId) =>
        (accountId ?? string.Empty).Trim() + "|" + (deviceId ?? string.Empty).Trim();

    public void Track(string scope, string? transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId)) return;
        lock (_gate)
        {
            // Duplicates in the same scope are ignored; the same id may still be tracked under
            // another scope.
            if (_entries.Any(entry => entry.Scope == scope && entry.Id == transferId)) return;
            _entries.Add(new Entry(scope, transferId!));
            // Over 50 entries the oldest insertion is evicted, whichever scope it belongs to.
            if (_entries.Count > Capacity) _entries.RemoveAt(0);
        }
    }

    public void TrackPendingSent(string scope, IEnumerable<(string? Id, string? DeliveryStatus)> sentRows, string? exceptId)
    {
        foreach (var row in sentRows)
        {
            var id = row.Id;
            // Only rows whose delivery status is "pending", compared case-insensitively, are
            // tracked, and the excluded id is skipped.
            if (string.Equals(row.DeliveryStatus, "pending", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, exceptId, StringComparison.Ordinal))
                Track(scope, id);
        }
    }

    public IReadOnlyList<string> Snapshot(string scope, string? exceptId = null)
    {
        lock (_gate)
            return _entries
                .Where(entry => entry.Scope == scope && entry.Id != exceptId)
                .Select(entry => entry.Id)
                .ToArray();
    }

    public void Untrack(string? transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId)) return;
        // This drops the id from every scope, not only the current one.
        lock (_gate) _entries.RemoveAll(entry => entry.Id == transferId);
    }

    /// <summary>
    /// After a sent-history poll for <paramref name="scope"/>, returns the tracked ids whose
    /// receipt is now confirmed and retires them. No decodable sent history yields an empty
    /// result without mutating anything — the receipt stays pending until one arrives. An absent
    /// id is kept across <see cref="AbsentPollsBeforeDrop"/> polls before it is dropped;
    /// <see cref="RetainScope"/> or the 50-entry capacity rule bounds the set otherwise.
    /// </summary>
    public IReadOnlyList<string> Conclude(string scope, string? sentHistoryJson)
    {
        var listed = ListedIds(sentHistoryJson);
        // Null means absent, blank, non-array or unparsable JSON; nothing changes, so absent
        // counters do not advance on a bad poll.
        if (listed is null) return Array.Empty<string>();
        lock (_gate)
        {
            var confirmed = new List<string>();
            // Copied to a list because entries are removed while iterating.
            foreach (var entry in _entries.Where(entry => entry.Scope == scope).ToList())
            {
                if (!listed.Contains(entry.Id))
                {
                    // With 3 as the limit, an id missing from three polls in a row is dropped; a
                    // single reappearance resets the count below.
                    if (++entry.AbsentPolls >= AbsentPollsBeforeDrop) _entries.Remove(entry);
                    continue;
                }
                entry.AbsentPolls = 0;
                var status = ManualTransferDeliveryReceipt.FromSentHistory(sentHistoryJson, entry.Id);
                // Only these statuses retire an entry; any other status leaves it tracked for the
                // next poll.
                if (status is
                    ManualTransferDeliveryStatus.Received
                    or ManualTransferDeliveryStatus.ReceivedByPreviousDevice
                    or ManualTransferDeliveryStatus.Saved
                    or ManualTransferDeliveryStatus.Decrypted)
                {
                    confirmed.Add(entry.Id);
                    _entries.Remove(entry);
                }
            }
            return confirmed;
        }
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
    }

    /// <summary>Forget receipts now unreachable because the account or device changed.</summary>
    public void RetainScope(string scope)
    {
        lock (_gate) _entries.RemoveAll(entry => entry.Scope != scope);
    }

    private static HashSet<string>? ListedIds(string? sentHistoryJson)
    {
        if (string.IsNullOrWhiteSpace(sentHistoryJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(sentHistoryJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in document.RootElement.EnumerateArray())
                if (element.ValueKind == JsonValueKind.Object
                    && element.TryGetProperty("id", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String)
                    ids.Add(idElement.GetString()!);
            return ids;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();
}
