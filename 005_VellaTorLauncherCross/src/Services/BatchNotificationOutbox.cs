/*
 * Keeps one JSON journal file per received batch notification under a root folder, and drives that
 * notification to a keyed sink and an optional popup. Upsert and DispatchAsync each take a
 * per-file lease before doing anything. Upsert validates the counts, bumps the revision only when
 * visible content changes, and carries dispatch progress forward. DispatchAsync reloads the entry,
 * shows or updates the keyed notification once per revision, then claims and shows the popup at
 * most once. Every save goes through a temp file that is flushed and then moved over the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Revision rises with each content change. KeyedDispatchedRevision records the last revision the
/// keyed sink showed. PopupDispatchClaimed is set before the popup is shown.
/// </summary>
internal sealed record BatchNotificationEntry(
    string StableId, string OwnerAccountId, string RelayBaseUrl, string OwnerDeviceId, long OwnerGeneration,
    string Route, string BatchId, string Outcome, string SenderLabel, int OriginalCount, int LocalVerifiedCount,
    long Revision, long KeyedDispatchedRevision = 0, bool PopupDispatchClaimed = false);

internal sealed class BatchNotificationOutbox
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private readonly string _root;
    internal BatchNotificationOutbox() : this(LauncherRuntimeOptions.GetVellaTorPath("batch-notifications")) { }
    internal BatchNotificationOutbox(string root) => _root = Path.GetFullPath(root);
    /// <summary>
    /// Relay and account are upper-cased, so ids do not depend on their case. The device id, route
    /// and batch id are hashed exactly as given.
    /// </summary>
    internal static string Identity(TransferOperationContext context, string route, string batchId)
        => ReceivedBatchV2Store.Hash(context.OwnerRelay?.ToUpperInvariant() + "\n" + context.OwnerAccountId?.ToUpperInvariant() + "\n" + context.DeviceId + "\nreceived\n" + route + "\n" + batchId);
    private string PathFor(string id) => Path.Combine(_root, id + ".json");

    internal BatchNotificationEntry Upsert(TransferOperationContext context, string route, string batchId,
        string outcome, string senderLabel, int originalCount, int localVerifiedCount)
    {
        // Both owner fields and the device id must be present. originalCount must be between 2 and
        // 100, and localVerifiedCount between 0 and originalCount. For example, 5 and 5 pass, but
        // 5 and 6 throw.
        if (context.OwnerAccountId == null || context.OwnerRelay == null || string.IsNullOrWhiteSpace(context.DeviceId)
            || originalCount is < 2 or > 100 || localVerifiedCount < 0 || localVerifiedCount > originalCount)
            throw new InvalidDataException("The batch notification scope or counts are invalid.");
        var id = Identity(context, route, batchId);
        // A null lease means another holder has this file, which is reported as busy rather than
        // waited on.
        using var lease = ReceivedTransferLease.TryAcquire(PathFor(id), "notification")
            ?? throw new IOException("The batch notification is busy.");
        var current = Load(context, id);
        if (current != null && current.OriginalCount != originalCount) throw new InvalidDataException("A notification changed original membership.");
        // If outcome, verified count and sender label are unchanged, the stored entry is returned
        // as is, with no new revision and no write.
        if (current != null && current.Outcome == outcome && current.LocalVerifiedCount == localVerifiedCount && current.SenderLabel == senderLabel) return current;
        // The revision is incremented with overflow checking. For example, revision 3 becomes 4
        // while KeyedDispatchedRevision stays 3, so the next dispatch updates the keyed sink. The
        // popup claim carries over, so the popup is not shown again.
        var next = new BatchNotificationEntry(id, context.OwnerAccountId, context.OwnerRelay, context.DeviceId,
            context.AccountGeneration, route, batchId, outcome, senderLabel, originalCount, localVerifiedCount,
            checked((current?.Revision ?? 0) + 1), current?.KeyedDispatchedRevision ?? 0,
            current?.PopupDispatchClaimed ?? false);
        Save(next);
        return next;
    }

    internal BatchNotificationEntry? Load(TransferOperationContext context, string id)
    {
        // The id is checked before it becomes a file name, so only a 64-character hex name is
        // joined to the root.
        if (id.Length != 64 || !id.All(Uri.IsHexDigit)) throw new InvalidDataException("The notification identity is invalid.");
        var path = PathFor(id);
        if (!File.Exists(path)) return null;
        // A symbolic link at the file, or a root that fails the folder check, stops the read.
        if (new FileInfo(path).LinkTarget != null || !FolderSessionPathSafety.IsSafeFolderSessionPath(_root))
            throw new IOException("The notification journal is unsafe.");
        var entry = JsonSerializer.Deserialize<BatchNotificationEntry>(File.ReadAllText(path), Json);
        // The entry must match its file name, belong to this context, hash back to the same id,
        // and keep its keyed revision no higher than its revision.
        if (entry == null || entry.StableId != id || !context.Owns(entry.OwnerAccountId, entry.RelayBaseUrl, entry.OwnerDeviceId, entry.OwnerGeneration)
            || Identity(context, entry.Route, entry.BatchId) != id || entry.Revision < 1
            || entry.KeyedDispatchedRevision > entry.Revision)
            throw new InvalidDataException("The notification journal changed scope.");
        return entry;
    }

    internal async Task DispatchAsync(TransferOperationContext context, string id, IKeyedBatchNotificationSink? keyedSink,
        Func<BatchNotificationEntry, Task>? popup, Func<Func<bool>, bool> mutationGuard, CancellationToken ct = default)
    {
        // If the lease is busy, this returns quietly and leaves the work to whoever holds the
        // lease.
        using var lease = ReceivedTransferLease.TryAcquire(PathFor(id), "notification"); if (lease == null) return;
        ct.ThrowIfCancellationRequested();
        if (!mutationGuard(() => true)) return;
        var entry = Load(context, id) ?? throw new InvalidDataException("The notification is not queued.");
        // Entries with no locally verified items produce no notification.
        if (entry.LocalVerifiedCount == 0) return;
        if (keyedSink != null && entry.KeyedDispatchedRevision < entry.Revision)
        {
            await keyedSink.ShowOrUpdateAsync(id, entry, ct).ConfigureAwait(false); ct.ThrowIfCancellationRequested();
            // The keyed revision is saved only after the sink call returns. If the sink throws,
            // the next dispatch retries it.
            if (!mutationGuard(() => { var current = entry with { KeyedDispatchedRevision = entry.Revision }; entry = current; Save(current); return true; })) return;
        }
        if (popup == null || entry.PopupDispatchClaimed) return;
        // The claim is saved before the popup runs. A popup that throws or is cancelled is
        // therefore never repeated.
        if (!mutationGuard(() => { var current = entry with { PopupDispatchClaimed = true }; entry = current; Save(current); return true; })) return;
        ct.ThrowIfCancellationRequested();
        if (!mutationGuard(() => true)) return;
        await popup(entry).ConfigureAwait(false);
    }

    private void Save(BatchNotificationEntry entry)
    {
        NativeReceiveDurability.ProtectDirectory(_root);
        var path = PathFor(entry.StableId); var temp = path + ".write.tmp";
        if (new FileInfo(path).LinkTarget != null || new FileInfo(temp).LinkTarget != null)
            throw new IOException("The notification journal path is unsafe.");
        // Flush(true) forces the temp file to disk before it replaces the journal file.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, entry, Json); stream.Flush(true); }
        NativeReceiveDurability.MoveReplaceDurably(temp, path);
    }
}
