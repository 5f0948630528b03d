using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// The impact a folder deletion command measures for itself: the preview's counts and revision
/// (<see cref="Program.ComputeFolderDeletionImpactAsync"/>) with the size of each relay payload the
/// folder names, from the measurements kept in <c>relay_blob_measured_sizes</c> (and, when asked,
/// from storage for those not measured yet).
/// </summary>
internal static class FolderMemberDeletionSizing
{
    internal static async Task<FolderDeletionImpact> ComputeCommandImpactAsync(
        string dbPath,
        FolderRecord folder,
        DateTimeOffset nowUtc,
        bool measureRelayPayloads,
        Func<IReadOnlySet<string>, int> countActiveTransfers)
    {
        var impact = await Program.ComputeFolderDeletionImpactAsync(dbPath, folder, nowUtc, countActiveTransfers);
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        var missing = new List<string>();
        var unmeasured = new List<string>();
        await using (var connection = ServerDb.Create(dbPath))
        {
            await connection.OpenAsync();
            var names = await FolderPayloadDeletionSizing.ReadFolderPayloadBlobNamesAsync(connection, folder.FolderId, CancellationToken.None);
            await using var read = connection.CreateCommand();
            read.CommandText = "SELECT size_bytes, present FROM relay_blob_measured_sizes WHERE blob_name = @blob AND measured_at_utc >= @cutoff;";
            var blob = read.AddParam("@blob");
            read.AddParam("@cutoff", (nowUtc - FolderPayloadDeletionSizing.MeasurementTtl).UtcDateTime.ToString("O"));
            foreach (var name in names)
            {
                blob.Value = name;
                await using var reader = await read.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                    unmeasured.Add(name);
                else if (reader.GetI64(1) != 0)
                    sizes[name] = reader.GetI64(0);
                else
                    missing.Add(name);
            }
        }

        if (measureRelayPayloads)
        {
            foreach (var name in unmeasured)
            {
                var descriptor = await Program.stagedBlobStorage.GetDescriptorAsync(name);
                if (descriptor is null)
                    missing.Add(name);
                else
                    sizes[name] = Math.Max(0, descriptor.LengthBytes);
            }
        }

        return impact with { RelayByteSizes = sizes, UnknownReferencedPayloadSizes = missing };
    }

    /// <summary>
    /// Whether the folder's pending deletion already governs all it holds: it names payloads, and
    /// each of them already stands in the relay payload deletion queue or is gone from storage.
    /// </summary>
    internal static async Task<bool> ExistsContinuationIsGovernedAsync(this FolderRecord folder, string dbPath, IBlobStorage blobStorage)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var names = await FolderPayloadDeletionSizing.ReadFolderPayloadBlobNamesAsync(connection, folder.FolderId, CancellationToken.None);
        if (names.Count == 0)
            return false;
        await using var queued = connection.CreateCommand();
        queued.CommandText = "SELECT 1 FROM relay_payload_deletion_receipts WHERE stored_file_name = @blob LIMIT 1;";
        var blob = queued.AddParam("@blob");
        foreach (var name in names)
        {
            blob.Value = name;
            if (await queued.ExecuteScalarAsync() is null && await blobStorage.ExistsAsync(name))
                return false;
        }
        return true;
    }
}
