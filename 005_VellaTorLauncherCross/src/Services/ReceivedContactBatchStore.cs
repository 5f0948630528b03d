/*
 * Keeps one JSON journal for each received contact batch, filed under a per-owner scope directory
 * beneath a fixed root. Load and Save both hold a record to the same ownership check and the same
 * Validate rules, so a journal that breaks those rules is never returned or written.
 * MergeProjection folds a newer manifest revision into a stored record and promotes receipt
 * acknowledgement states; the caller then persists the result with Save. ForOwner and ForOwnerPage
 * enumerate one owner's scope and re-read each candidate through Load, silently skipping files
 * that fail. TryLease keys a lease on the same path as the journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class ReceivedContactBatchStore
{
    /// <summary>
    /// Shared by every read and write: property names match regardless of case, and nesting deeper
    /// than 24 levels is refused.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        MaxDepth = 24,
    };

    /// <summary>
    /// Absolute root; every owner scope directory sits directly beneath it.
    /// </summary>
    private readonly string _root;

    internal ReceivedContactBatchStore() : this(
        LauncherRuntimeOptions.GetVellaTorPath("received-contact-batches"))
    {
    }

    internal ReceivedContactBatchStore(string root)
    {
        // A full path keeps every path built from it comparable by plain string equality, which
        // ForOwner relies on.
        _root = Path.GetFullPath(root);
    }

    /// <summary>
    /// Relay and account are upper-cased, so differently cased spellings of the same owner share
    /// one directory, while the device id is kept as given; null parts contribute empty text, and
    /// the newline separators keep adjacent fields from running together.
    /// </summary>
    private string Scope(TransferOperationContext context) => Path.Combine(
        _root,
        ReceivedBatchV2Store.Hash(
                context.OwnerRelay?.ToUpperInvariant()
                + "\n"
                + context.OwnerAccountId?.ToUpperInvariant()
                + "\n"
                + context.DeviceId));

    /// <summary>
    /// The file name is the hash of the batch id, so a batch id never becomes a path component
    /// itself.
    /// </summary>
    internal string PathFor(TransferOperationContext context, string batchId)
        => Path.Combine(Scope(context), ReceivedBatchV2Store.Hash(batchId) + ".json");

    /// <summary>
    /// The lease is keyed on the journal path, so every caller working on one batch in one owner
    /// scope contends for the same key.
    /// </summary>
    internal IDisposable? TryLease(TransferOperationContext context, string batchId)
        => ReceivedTransferLease.TryAcquire(PathFor(context, batchId), "contact-batch");

    internal ReceivedContactBatchRecord? Load(
        TransferOperationContext context,
        string batchId)
    {
        var path = PathFor(context, batchId);
        // A missing journal means the batch was never recorded here; that is reported as null, not
        // as an error.
        if (!File.Exists(path))
        {
            return null;
        }

        var header = new FileInfo(path);
        // Symlinked journals, files over 16 MiB (16,777,216 bytes) and directories that fail the
        // folder-session check are refused before any content is read.
        if (header.LinkTarget != null || header.Length > 16 * 1024 * 1024
            || !FolderSessionPathSafety.IsSafeFolderSessionPath(
                Path.GetDirectoryName(path)))
        {
            throw new IOException("The contact batch journal is unsafe.");
        }

        var record = JsonSerializer.Deserialize<ReceivedContactBatchRecord>(
            File.ReadAllText(path),
            Json);
        // Only version 1 is accepted, and the manifest's batch id must equal the requested one, so
        // a journal copied under another batch's hashed name is refused.
        if (record?.Manifest is null
            || record.Slots is null
            || record.Version != 1
            || record.Manifest.BatchId != batchId
            || !context.Owns(
                record.OwnerAccountId,
                record.RelayBaseUrl,
                record.OwnerDeviceId,
                record.OwnerGeneration))
        {
            throw new InvalidDataException("The contact batch journal changed owner.");
        }

        Validate(record, context);
        return record;
    }

    /// <summary>
    /// The record must address this owner and relay, both tokens must be 32-character "N" GUIDs,
    /// all three folders must be absolute, the final folder must sit directly in the received root,
    /// and the work folder must be exactly ReceivedRoot/.vellator-contact-&lt;PublishToken&gt;.
    /// </summary>
    internal static void Validate(
        ReceivedContactBatchRecord record,
        TransferOperationContext context)
    {
        ManualContactBatchE2eClient.ValidateProjection(record.Manifest);
        var manifest = record.Manifest;
        if (manifest.RecipientUserId != context.OwnerAccountId
            || manifest.Selection.Relay !=
                ContactClipboardCanonical.NormalizeRelayOrigin(context.RelayBaseUrl)
            || !Guid.TryParseExact(record.PublishToken, "N", out _)
            || !Guid.TryParseExact(record.ClaimAttemptId, "N", out _)
            || !Path.IsPathFullyQualified(record.ReceivedRoot)
            || !Path.IsPathFullyQualified(record.FinalFolder)
            || !Path.IsPathFullyQualified(record.WorkFolder)
            || !ReceivedTransferMaterialization.PathsEqual(
                Path.GetDirectoryName(record.FinalFolder),
                record.ReceivedRoot)
            || !ReceivedTransferMaterialization.PathsEqual(
                record.WorkFolder,
                Path.Combine(
                    record.ReceivedRoot,
                    ".vellator-contact-" + record.PublishToken))
            || record.Slots.Count != manifest.Selection.ItemCount
            || record.Slots.Where((slot, index) =>
                    slot.Index == index
                    && SafeName(slot.LocalFileName)
                    && (slot.Logical is null
                        || (slot.Logical.Length >= 0
                            && slot.Logical.Hash.Length == 64
                            && slot.Logical.Hash.All(Uri.IsHexDigit))))
                .Count() != record.Slots.Count
            || record.Slots.Select(slot => slot.LocalFileName.Normalize(
                    System.Text.NormalizationForm.FormC))
                .Distinct(record.CaseSensitiveRoot
                    ? StringComparer.Ordinal
                    : StringComparer.OrdinalIgnoreCase).Count()
                != record.Slots.Count)
        {
            throw new InvalidDataException(
                "The contact batch receive plan changed immutable membership or paths.");
        }
        // Every slot with logical data must carry the same note; the comparison is ordinal, so
        // notes that differ only in case count as disagreeing.
        if (record.Slots.Where(slot => slot.Logical is not null)
            .Select(slot => slot.Logical!.Note).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            throw new InvalidDataException(
                "The authenticated original contact notes disagree.");
        }

        // A pending claim must stay bound to this batch, this manifest identity, this claim
        // attempt, this device and the receiver account.
        if (record.PendingClaim is { } pending
            && (pending.BatchId != manifest.BatchId
                || pending.ManifestIdentity != manifest.ManifestIdentity
                || pending.ClaimAttemptId != record.ClaimAttemptId
                || pending.ClaimantDeviceId != context.DeviceId
                || pending.RecipientParticipant != manifest.Selection.ReceiverAccount))
        {
            throw new InvalidDataException("The contact batch claim changed binding.");
        }

        foreach (var slot in record.Slots)
        {
            // A receipt mirror is only valid alongside logical data, and it must echo protocol 3,
            // the slot's batch and index, the manifest's transfer id at that index, the logical
            // size and hash, this owner, and FinalFolder joined with the slot's file name.
            if (slot.Receipt is { } receipt
                && (
                    slot.Logical is null
                    || receipt.ProtocolVersion != 3
                    || receipt.BatchId != manifest.BatchId
                    || receipt.BatchIndex != slot.Index
                    || receipt.Id != manifest.Slots[slot.Index].TransferId
                    || receipt.SizeBytes != slot.Logical.Length
                    || receipt.ContentHash != slot.Logical.Hash
                    || !context.Owns(
                        receipt.OwnerAccountId,
                        receipt.RelayBaseUrl,
                        receipt.OwnerDeviceId,
                        receipt.OwnerGeneration)
                    || !ReceivedTransferMaterialization.PathsEqual(
                        receipt.LocalPath,
                        Path.Combine(record.FinalFolder, slot.LocalFileName))))
            {
                throw new InvalidDataException(
                    "A contact receipt mirror changed immutable identity.");
            }
        }
    }

    internal static ReceivedContactBatchRecord MergeProjection(
        TransferOperationContext context,
        ReceivedContactBatchRecord previous,
        ManualContactBatchManifest next)
    {
        // Ownership and the full invariants are checked on the stored record before the revision
        // check compares the old manifest with the new one.
        if (!context.Owns(previous.OwnerAccountId, previous.RelayBaseUrl,
                previous.OwnerDeviceId, previous.OwnerGeneration))
        {
            throw new InvalidDataException("The contact batch status belongs to another receive owner.");
        }
        Validate(previous, context);
        ContactBatchReceiver.ValidateRevision(previous.Manifest, next);
        // The incoming claim must belong to this device; while the stored manifest has no claim
        // yet, it must also equal the pending claim this device recorded.
        if (next.Claim is { } nextClaim
            && (nextClaim.Claim.ClaimantDeviceId != context.DeviceId
                || (previous.Manifest.Claim is null
                    && (previous.PendingClaim is null
                        || nextClaim.Claim != previous.PendingClaim))))
        {
            throw new InvalidDataException("The contact batch status changed the durable claimant.");
        }
        var merged = previous with
        {
            Manifest = next,
            OwnerGeneration = context.AccountGeneration,
            Slots = previous.Slots.Select(local =>
            {
                var receipt = local.Receipt;
                // Only receipts with materialized proof are promoted; every other slot is carried
                // over unchanged.
                if (receipt is null || !receipt.HasMaterializedProof)
                {
                    return local;
                }
                var state = next.Slots[local.Index];
                // "delivered" with "relay-verified-receipt" evidence gives Confirmed; an
                // unavailable state gives Unavailable unless the receipt is already Confirmed;
                // otherwise the current Ack is kept, so Confirmed is never downgraded.
                var promoted = state.State is "delivered"
                        && state.DeliveryEvidence == "relay-verified-receipt"
                    ? ReceivedTransferAckState.Confirmed
                    : ContactBatchReceiver.IsUnavailable(state.State)
                            && receipt.Ack != ReceivedTransferAckState.Confirmed
                        ? ReceivedTransferAckState.Unavailable
                        : receipt.Ack;
                return local with { Receipt = receipt with { Ack = promoted } };
            }).ToArray(),
        };
        // Re-validated so that the new manifest still agrees with the carried-over slots and
        // receipts.
        Validate(merged, context);
        return merged;
    }

    /// <summary>
    /// Accepts a single plain file name only; names starting with ".vellator-" and ".owner" are
    /// refused because those names are used inside the received folders.
    /// </summary>
    private static bool SafeName(string name)
        => !string.IsNullOrWhiteSpace(name)
            && name is not "." and not ".."
            && !name.Contains('/')
            && !name.Contains('\\')
            && !name.StartsWith(".vellator-", StringComparison.OrdinalIgnoreCase)
            && name != ".owner"
            && Path.GetFileName(name) == name;

    internal void Save(
        TransferOperationContext context,
        ReceivedContactBatchRecord record)
    {
        if (!context.Owns(record.OwnerAccountId, record.RelayBaseUrl,
                record.OwnerDeviceId, record.OwnerGeneration))
        {
            throw new InvalidOperationException("The contact receiver owner changed.");
        }
        Validate(record, context);
        var path = PathFor(context, record.Manifest.BatchId);
        // The scope directory is prepared before the temporary file is created in it.
        NativeReceiveDurability.ProtectDirectory(Path.GetDirectoryName(path));
        // The temporary file sits next to the journal, so the final move stays within one
        // directory.
        var temp = path + ".write.tmp";
        // Refuses to write through a link at either the journal path or the temporary path.
        if (new FileInfo(path).LinkTarget is not null
            || new FileInfo(temp).LinkTarget is not null)
        {
            throw new IOException("The contact batch journal path is unsafe.");
        }
        // FileMode.Create truncates a temporary file left by an interrupted save, and
        // FileShare.None keeps other handles out while it is written.
        using (var stream = new FileStream(
            temp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            JsonSerializer.Serialize(stream, record, Json);
            // Data reaches disk before the move, so the replaced journal is never partially
            // written.
            stream.Flush(flushToDisk: true);
        }
        NativeReceiveDurability.MoveReplaceDurably(temp, path);
    }

    /// <summary>
    /// Each file is parsed once only to learn its batch id; it is kept only if it lives at that
    /// id's own path and then passes Load. The listed exceptions skip just that file, so one bad
    /// journal does not hide the others; any other exception propagates.
    /// </summary>
    internal IReadOnlyList<ReceivedContactBatchRecord> ForOwner(
        TransferOperationContext context)
    {
        var scope = Scope(context);
        if (!Directory.Exists(scope) || !FolderSessionPathSafety.IsSafeFolderSessionPath(scope))
        {
            return Array.Empty<ReceivedContactBatchRecord>();
        }
        var result = new List<ReceivedContactBatchRecord>();
        foreach (var file in Directory.EnumerateFiles(scope, "*.json"))
        {
            try
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LinkTarget is not null)
                {
                    continue;
                }
                var candidate = JsonSerializer.Deserialize<ReceivedContactBatchRecord>(
                    File.ReadAllText(file),
                    Json);
                if (candidate?.Manifest is not null
                    && PathFor(context, candidate.Manifest.BatchId) == file
                    && Load(context, candidate.Manifest.BatchId) is { } strict)
                {
                    result.Add(strict);
                }
            }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException or JsonException
                    or UnauthorizedAccessException or ArgumentException or ManualTransferE2eException)
            {
            }
        }
        return result;
    }
    internal (IReadOnlyList<ReceivedContactBatchRecord> Records,
        string? NextCursor) ForOwnerPage(
        TransferOperationContext context, string? after, int limit)
    {
        // The page size is clamped to 1 through 16, so 0 becomes 1 and 100 becomes 16.
        limit = Math.Clamp(limit, 1, 16);
        var scope = Scope(context);
        if (!Directory.Exists(scope) || !FolderSessionPathSafety.IsSafeFolderSessionPath(scope))
        {
            return (Array.Empty<ReceivedContactBatchRecord>(), null);
        }
        // File names are sorted ordinally, the cursor is exclusive, and one extra name is taken
        // only to learn whether a further page exists.
        var selected = Directory.EnumerateFiles(scope, "*.json")
            .Select(file => Path.GetFileName(file))
            .Where(name => after is null
                || string.CompareOrdinal(name, after) > 0)
            .OrderBy(name => name, StringComparer.Ordinal)
            .Take(limit + 1).ToArray();
        var result = new List<ReceivedContactBatchRecord>();
        foreach (var name in selected.Take(limit))
        {
            var file = Path.Combine(scope, name);
            try
            {
                var fileInfo = new FileInfo(file);
                // A skipped file still uses a place on the page, so a page can hold fewer records
                // than limit and still return a cursor.
                if (fileInfo.LinkTarget is not null
                    || fileInfo.Length > 16L * 1024 * 1024)
                {
                    continue;
                }
                var candidate = JsonSerializer.Deserialize<ReceivedContactBatchRecord>(
                    File.ReadAllText(file), Json);
                if (candidate?.Manifest is not null
                    && PathFor(context, candidate.Manifest.BatchId) == file
                    && Load(context, candidate.Manifest.BatchId) is { } strict)
                {
                    result.Add(strict);
                }
            }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException or JsonException
                    or UnauthorizedAccessException or ArgumentException or ManualTransferE2eException)
            {
            }
        }
        // The cursor is the last name on this page: with limit 2 and names a, b, c, the page
        // covers a and b and returns "b", and the next call with "b" starts at c. Null means there
        // is nothing further.
        return (result, selected.Length > limit ? selected[limit - 1] : null);
    }
}
