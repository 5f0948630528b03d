/*
 * Persists version-1 receive-batch plans as one JSON journal per batch. Each journal sits in a
 * folder named by a hash of the owner relay, account and device, and its file name is a hash of
 * the batch id. Save writes a sibling temporary file, flushes it to disk and moves it over the
 * journal. Load returns a journal only after checking its path, its size and every owner, folder
 * and item rule. ForOwner and Delete both go through Load, so a journal that fails those checks is
 * skipped or kept, not returned or removed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Load accepts only 2 to 100 Items listed in batch-index order, and PublicationIntents may name
/// only ids of those items.
/// </summary>
internal sealed record ReceivedBatchRecordV1(
    int Version,
    string BatchId,
    string OwnerAccountId,
    string RelayBaseUrl,
    string OwnerDeviceId,
    long OwnerGeneration,
    string ReceivedRoot,
    string FinalFolder,
    string WorkFolder,
    bool CaseSensitiveRoot,
    bool Published,
    IReadOnlyList<ReceivedTransferRecord> Items,
    IReadOnlyList<string> PublicationIntents);

internal sealed class ReceivedBatchV1Store
{
    /// <summary>
    /// Case-insensitive property matching lets a journal whose keys differ in case still
    /// deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private string _root;
    public ReceivedBatchV1Store(string root) { _root = root; }

    /// <summary>
    /// Relay and account are upper-cased, so values that differ only in case map to the same scope
    /// folder; the device id keeps its case.
    /// </summary>
    private string Scope(TransferOperationContext context) =>
        Path.Combine(Path.GetFullPath(_root), ReceivedBatchV2Store.Hash(
            context.OwnerRelay?.ToUpperInvariant() + "\n" + context.OwnerAccountId?.ToUpperInvariant() + "\n" + context.DeviceId));

    private string PathFor(TransferOperationContext context, string batchId) =>
        Path.Combine(Scope(context), ReceivedBatchV2Store.Hash(batchId) + ".json");

    internal ReceivedBatchRecordV1? Load(TransferOperationContext context, string batchId)
    {
        var path = PathFor(context, batchId);
        if (!File.Exists(path)) return null;
        // Paths outside a safe folder, paths reached through a link and files over 16 MiB are
        // refused before any bytes are read.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(Path.GetDirectoryName(path)) ||
            new FileInfo(path).LinkTarget is not null || new FileInfo(path).Length > 16 * 1024 * 1024L)
            throw new IOException("The v1 batch journal is unsafe.");
        var record = JsonSerializer.Deserialize<ReceivedBatchRecordV1>(File.ReadAllText(path), Json);
        // The final folder must be a direct child of the received root, and the work folder must
        // be exactly the root plus ".vellator-batch-" plus the batch id. Each item's BatchIndex
        // must equal its position; with three items the indices must read 0, 1, 2. Ids must be
        // distinct, and file names must be distinct after Unicode normalization, compared with
        // case only when the root is case-sensitive.
        if (record is null || record.Version != 1 || record.BatchId != batchId ||
            !context.Owns(record.OwnerAccountId, record.RelayBaseUrl, record.OwnerDeviceId, record.OwnerGeneration) ||
            record.Items is null || record.Items.Count is < 2 or > 100 || record.PublicationIntents is null ||
            !Path.IsPathFullyQualified(record.ReceivedRoot) || !Path.IsPathFullyQualified(record.FinalFolder) ||
            !Path.IsPathFullyQualified(record.WorkFolder) ||
            !ReceivedTransferMaterialization.PathsEqual(Path.GetDirectoryName(record.FinalFolder), record.ReceivedRoot) ||
            !ReceivedTransferMaterialization.PathsEqual(record.WorkFolder, Path.Combine(record.ReceivedRoot, ".vellator-batch-" + record.BatchId)) ||
            record.Items.Where((item, index) => item.BatchId != batchId || item.BatchIndex != index ||
                !ReceivedTransferMaterialization.HasIdentity(item) || item.ProtocolVersion != 1 ||
                !context.Owns(item.OwnerAccountId, item.RelayBaseUrl, item.OwnerDeviceId, item.OwnerGeneration) ||
                !ReceivedTransferMaterialization.PathsEqual(Path.GetDirectoryName(item.LocalPath), record.FinalFolder)).Any() ||
            record.Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != record.Items.Count ||
            record.Items.Select(item => Path.GetFileName(item.LocalPath).Normalize())
                .Distinct(record.CaseSensitiveRoot ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).Count() != record.Items.Count ||
            record.PublicationIntents.Any(id => record.Items.All(item => item.Id != id)))
            throw new InvalidDataException("The v1 receive plan is corrupt or its immutable scope changed.");
        return record;
    }

    internal void Save(TransferOperationContext context, ReceivedBatchRecordV1 record)
    {
        if (!context.Owns(record.OwnerAccountId, record.RelayBaseUrl, record.OwnerDeviceId, record.OwnerGeneration))
            throw new InvalidOperationException("The receive owner changed.");
        var path = PathFor(context, record.BatchId);
        var directory = Path.GetDirectoryName(path)!;
        if (!ReceivedBatchV2Store.SafeExistingAncestor(directory)) throw new IOException("The batch journal directory is unsafe.");
        NativeReceiveDurability.ProtectDirectory(directory);
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(directory) || new FileInfo(path).LinkTarget is not null)
            throw new IOException("The batch journal path is unsafe.");
        // Writing elsewhere first means a failure during serialization leaves the previous journal
        // in place.
        var temporary = path + ".write.tmp";
        if (new FileInfo(temporary).LinkTarget is not null) throw new IOException("The batch journal temporary path is unsafe.");
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, record, Json);
            // Flush(true) pushes the bytes to the device before the move makes them the journal.
            stream.Flush(true);
        }
        NativeReceiveDurability.MoveReplaceDurably(temporary, path);
    }

    internal void Delete(TransferOperationContext context, string batchId)
    {
        // A missing or linked journal is left alone. Only a journal that passes Load and is not
        // Published is removed; any failure is reported as a notice and the file stays.
        var path = PathFor(context, batchId); if (!File.Exists(path) || new FileInfo(path).LinkTarget is not null) return;
        try { var record = Load(context, batchId); if (record is null || record.Published) return; File.Delete(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { Telemetry.CaptureNotice("Receive plan could not be deleted: " + ex.GetType().Name + ".", "transfers", ["received-batch-v1-delete-failed." + ex.GetType().Name]); }
    }

    internal IReadOnlyList<ReceivedBatchRecordV1> ForOwner(TransferOperationContext context)
    {
        var directory = Scope(context);
        // An absent or unsafe scope folder yields an empty list rather than an error.
        if (!Directory.Exists(directory) || !FolderSessionPathSafety.IsSafeFolderSessionPath(directory)) return [];
        var records = new List<ReceivedBatchRecordV1>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                if (new FileInfo(file).LinkTarget is not null) continue;
                var raw = JsonSerializer.Deserialize<ReceivedBatchRecordV1>(File.ReadAllText(file), Json);
                // Requiring the file's path to match the one derived from its own batch id skips
                // journals that were copied or renamed. Load then re-reads the file with full
                // validation, and any file that throws one of the listed exceptions is silently
                // skipped.
                if (raw is not null && PathFor(context, raw.BatchId) == file && Load(context, raw.BatchId) is { } record) records.Add(record);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
            { }
        }
        return records;
    }
}
