/*
 * Keeps one JSON journal per received batch under a root folder, with one subfolder per owner
 * scope (relay, account, device) and one file per batch, both named by SHA-256 hex hashes. Save
 * writes the journal to a temporary file beside the target and then moves it over the final path.
 * Load reads one journal and rejects it unless every ownership, manifest, slot and path check
 * passes, and Find turns read or validation failures into null. ForOwner lists a scope folder and
 * collects every journal that loads. A static set of file paths keeps an unreadable journal from
 * being reported again until it has been read successfully.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;
namespace VellaTor.Launcher.Cross.Services;
internal sealed class ReceivedBatchV2Store
{
    /// <summary>
    /// Property names match case-insensitively on read, and output is indented on write; Load,
    /// ForOwner and Save all use these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Keys are journal file paths from ForOwner, and a key's presence means the current unreadable
    /// spell of that file was already reported. The set is static, so all store instances in the
    /// process share it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReadEpisodes = new(StringComparer.Ordinal);
    private readonly string _root;
    internal ReceivedBatchV2Store() : this(LauncherRuntimeOptions.GetVellaTorPath("received-batches-v2")) { }
    /// <summary>
    /// The root is made absolute once, so paths built from it match the enumerated paths in
    /// ForOwner's string comparison with PathFor.
    /// </summary>
    internal ReceivedBatchV2Store(string root) { _root = Path.GetFullPath(root); }
    private string ScopeFolder(TransferOperationContext context)
    {
        // This throws, while ForOwner tests the same condition first and returns an empty list
        // instead.
        if (context.OwnerAccountId is null || context.OwnerRelay is null || string.IsNullOrWhiteSpace(context.DeviceId))throw new InvalidOperationException("Batch receipt ownership is unresolved.");
        // Relay and account are upper-cased, so ids that differ only in case share a folder; the
        // device id keeps its case. The newlines keep the three parts apart before hashing.
        return Path.Combine(_root, Hash(context.OwnerRelay.ToUpperInvariant() + "\n" + context.OwnerAccountId.ToUpperInvariant() + "\n" + context.DeviceId));
    }
    internal string PathFor(TransferOperationContext context, string batchId) => Path.Combine(ScopeFolder(context), Hash(batchId) + ".json");
    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, so every id maps to a fixed 64-character
    /// name.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    internal ReceivedBatchRecordV2? Load(TransferOperationContext context, string batchId)
    {
        var path = PathFor(context, batchId);
        // A missing journal is not an error.
        if (!File.Exists(path)) return null;
        // A directory that fails the safety check, or a journal that is a link, raises
        // IOException, which Find swallows.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(Path.GetDirectoryName(path)) || new FileInfo(path).LinkTarget is not null)throw new IOException("Batch receipt journal is not a safe regular file.");
        var value = JsonSerializer.Deserialize<ReceivedBatchRecordV2>(File.ReadAllText(path), Json);
        // The journal must be version 2, name the requested batch, belong to the context owner and
        // pass manifest validation. It also needs exactly one slot per original item, each at its
        // own index with a plain file name. Names must be unique, compared ordinally only when
        // CaseSensitiveRoot is true, so "a.txt" and "A.TXT" otherwise collide. The publish token
        // must be a dashless 32-digit GUID. For three items, the slots need indexes 0, 1 and 2.
        if (value is null || value.Version != 2 || value.Manifest is null || value.Manifest.BatchId != batchId || !context.Owns(value.OwnerAccountId, value.RelayBaseUrl, value.OwnerDeviceId, value.OwnerGeneration) || ManualTransferBatchV2Validator.Validate(value.Manifest, context, null) is not null || value.LocalSlots is null || value.LocalSlots.Count != value.Manifest.OriginalItemCount || value.LocalSlots.Where((slot, index) => slot is null || slot.Index != index || string.IsNullOrWhiteSpace(slot.LocalFileName) || !SafeName(slot.LocalFileName)).Any() || value.LocalSlots.Select(s => s.LocalFileName).Distinct(value.CaseSensitiveRoot == true ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).Count() != value.LocalSlots.Count || !Guid.TryParseExact(value.PublishToken, "N", out _) || !ValidPathsAndMirrors(value, context))throw new InvalidDataException("Batch receipt journal is malformed or belongs to a different scope.");
        return value;
    }
    /// <summary>
    /// The journal of this batch for the context, or null when there is none or it cannot be
    /// read or validated.
    /// </summary>
    internal ReceivedBatchRecordV2? Find(string batchId, TransferOperationContext context)
    {
        // Only these four exception types are swallowed; an InvalidOperationException from
        // ScopeFolder for unresolved ownership still propagates.
        try { return Load(context, batchId); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Accepts only a single path component: no separators, not "." or "..", and unchanged by
    /// GetFileName.
    /// </summary>
    private static bool SafeName(string name) => name is not "." and not ".." && !name.Contains('/') && !name.Contains('\\') && Path.GetFileName(name) == name;
    private static bool ValidPathsAndMirrors(ReceivedBatchRecordV2 value, TransferOperationContext context)
    {
        // The final folder must sit directly inside the received root, and the work folder must be
        // exactly the root plus ".vellator-v2-" and the publish token.
        if (string.IsNullOrWhiteSpace(value.ReceivedRoot) || string.IsNullOrWhiteSpace(value.FinalFolder) || string.IsNullOrWhiteSpace(value.WorkFolder) || !Path.IsPathFullyQualified(value.ReceivedRoot) || !Path.IsPathFullyQualified(value.FinalFolder) || !Path.IsPathFullyQualified(value.WorkFolder) || !ReceivedTransferMaterialization.PathsEqual(Path.GetDirectoryName(value.FinalFolder) ?? "", value.ReceivedRoot) || !ReceivedTransferMaterialization.PathsEqual(value.WorkFolder, Path.Combine(value.ReceivedRoot, ".vellator-v2-" + value.PublishToken)))return false;
        foreach (var slot in value.LocalSlots)
        {
            // Slots without a receipt are skipped. Each receipt must mirror the manifest slot at
            // the same index in transfer id, batch id, index, size and content hash
            // (case-insensitive). It must also belong to the context owner and point at the final
            // folder joined with the slot's file name.
            var receipt = slot.MaterializedReceipt; if (receipt is null) continue; var logical = value.Manifest.Slots[slot.Index]; if (receipt.Id != logical.TransferId || receipt.BatchId != value.Manifest.BatchId || receipt.BatchIndex != logical.Index || receipt.SizeBytes != logical.SizeBytes || !string.Equals(receipt.ContentHash, logical.ContentHash, StringComparison.OrdinalIgnoreCase) || !context.Owns(receipt.OwnerAccountId, receipt.RelayBaseUrl, receipt.OwnerDeviceId, receipt.OwnerGeneration) || !ReceivedTransferMaterialization.PathsEqual(receipt.LocalPath, Path.Combine(value.FinalFolder, slot.LocalFileName)))return false;
        }
        return true;
    }
    internal IReadOnlyList<ReceivedBatchRecordV2> ForOwner(TransferOperationContext context)
    {
        // Unresolved ownership yields an empty list here rather than the exception ScopeFolder
        // would throw.
        if (context.OwnerAccountId is null || context.OwnerRelay is null || string.IsNullOrWhiteSpace(context.DeviceId)) return [];
        var scope = ScopeFolder(context); if (!Directory.Exists(scope) || !FolderSessionPathSafety.IsSafeFolderSessionPath(scope)) return [];
        var values = new List<ReceivedBatchRecordV2>();
        foreach (var file in Directory.EnumerateFiles(scope, "*.json"))
        {
            try
            {
                // Linked files are skipped silently, without telemetry.
                if (new FileInfo(file).LinkTarget is not null) continue;
                var value = JsonSerializer.Deserialize<ReceivedBatchRecordV2>(File.ReadAllText(file), Json);
                if (value?.Manifest is null || !ManualTransferBatchV2Validator.SafeId(value.Manifest.BatchId)) throw new InvalidDataException();
                // The batch id read from the file must hash back to this file's own name, so a
                // journal copied or renamed from another batch fails here. Load then rereads and
                // fully validates it.
                if (PathFor(context, value.Manifest.BatchId) != file)throw new InvalidDataException();
                var loaded = Load(context, value.Manifest.BatchId);
                // Load returns null only if the file disappeared after it was enumerated.
                if (loaded is not null) values.Add(loaded);
                // A successful read ends the unreadable spell, so a later failure is reported
                // again.
                ReadEpisodes.TryRemove(file, out _);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                // TryAdd succeeds only on the first failure since the last success. The file
                // itself is left in place.
                if (ReadEpisodes.TryAdd(file, 0))
                    Telemetry.CaptureNotice("A batch receipt journal could not be read; it and its payload files were preserved.", "launcher-transfers", new[] { "batch-v2-journal-unreadable" });
            }
        }
        return values;
    }
    internal void Save(TransferOperationContext context, ReceivedBatchRecordV2 value)
    {
        // Ownership is checked before anything touches the disk.
        if (!context.Owns(value.OwnerAccountId, value.RelayBaseUrl, value.OwnerDeviceId, value.OwnerGeneration)) throw new InvalidOperationException("Batch receipt owner changed.");
        // The scope folder may not exist yet, so the nearest existing ancestor is checked instead.
        var path = PathFor(context, value.Manifest.BatchId); var directory = Path.GetDirectoryName(path)!; if (!SafeExistingAncestor(directory)) throw new IOException("Batch receipt directory is unsafe.");
        NativeReceiveDurability.ProtectDirectory(directory);
        // The directory is checked again after ProtectDirectory, together with the target path.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(directory) || new FileInfo(path).LinkTarget is not null)throw new IOException("Batch receipt path is unsafe.");
        var temporary = path + ".write.tmp"; if (new FileInfo(temporary).LinkTarget is not null)throw new IOException("Batch receipt temporary path is unsafe.");
        // FileMode.Create truncates any temporary file left by an earlier failed save. Flush(true)
        // pushes the data to disk before the move replaces the journal.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, value, Json); stream.Flush(true); }
        NativeReceiveDurability.MoveReplaceDurably(temporary, path);
    }
    /// <summary>
    /// Climbs parents until one exists or the root is reached, then checks that folder. For
    /// example, when the scope folder does not exist but the store root does, the root is checked.
    /// </summary>
    internal static bool SafeExistingAncestor(string path) { var directory = new DirectoryInfo(path); while (!directory.Exists && directory.Parent is not null) directory = directory.Parent; return FolderSessionPathSafety.IsSafeFolderSessionPath(directory.FullName); }
}
/// <summary>
/// One item of a received batch. Kind and Status are computed on every read from Receipt and
/// LocalError, and a changed local copy outranks delivery proof.
/// </summary>
internal sealed record ReceivedContactBatchSlot(int Index, string LocalFileName, ManualTransferEncryptedManifest Logical, ReceivedTransferRecord? Receipt = null, bool EverPublished = false, string? LocalError = null)
{
    /// <summary>Settable: a refresh forces the changed-locally error onto a rebuilt slot.</summary>
    public string? LocalError { get; set; } = LocalError;

    /// <summary>The relay transfer id of the item, known once a receipt exists.</summary>
    public string? TransferId => Receipt?.Id;

    /// <summary>The name the item is saved under in the batch folder.</summary>
    public string DisplayName => LocalFileName;

    /// <summary>
    /// Received once a receipt exists; Unavailable when the item has none and carries an error;
    /// Pending otherwise.
    /// </summary>
    public ContactBatchSlotKind Kind =>
        Receipt is not null ? ContactBatchSlotKind.Received
        : LocalError is not null ? ContactBatchSlotKind.Unavailable
        : ContactBatchSlotKind.Pending;

    /// <summary>
    /// The item's own state: a local copy changed after receipt reads as tampering found by the
    /// recipient scan; a proven copy is delivered; an item without receipt but with an error is
    /// not delivered; anything else still waits.
    /// </summary>
    public TransferActivityStatus Status =>
        Receipt?.LocalCopyChanged == true || LocalError == "received_batch_item_changed_locally"
            ? TransferActivityStatus.RecipientScanTamperingDetected
            : Receipt?.HasMaterializedProof == true ? TransferActivityStatus.Delivered
            : Receipt is null && LocalError is not null ? TransferActivityStatus.NotDelivered
            : TransferActivityStatus.Waiting;
}
