using System.Collections.Concurrent;

namespace VellaTor.Server;

/// <summary>
/// The process's memo of per-folder upload metadata read from the metadata database (metadata
/// proofs, snapshots, versions and their state, file state, tracked paths, signing keys and their
/// claims), keyed by database and folder. A folder deletion forgets each region of the folder, so
/// nothing read before it answers after it; each Forget says whether an entry was dropped. The
/// snapshot region also ends the folder's coalesced restage listing, and the file-state region the
/// sync progress its devices reported.
/// </summary>
internal static class MsSqliteFolderUploadMetadataStore
{
    private static readonly ConcurrentDictionary<(string Region, string DbPath, string FolderId), object> Entries = new();

    internal static bool ForgetFolderMetadataProofCache(string dbPath, string folderId) => Forget("metadata-proof", dbPath, folderId);
    internal static bool ForgetFolderSnapshotCache(string dbPath, string folderId)
    {
        RestageNeededCoalescer.Invalidate(folderId);
        return Forget("snapshot", dbPath, folderId);
    }

    internal static bool ForgetFolderVersionCache(string dbPath, string folderId) => Forget("version", dbPath, folderId);
    internal static bool ForgetFolderVersionStateCache(string dbPath, string folderId) => Forget("version-state", dbPath, folderId);
    internal static bool ForgetFolderFileStateCache(string dbPath, string folderId) =>
        Program.folderSyncProgress.TryRemove(folderId, out _) | Forget("file-state", dbPath, folderId);
    internal static bool ForgetFolderTrackedRelativeCache(string dbPath, string folderId) => Forget("tracked-relative", dbPath, folderId);
    internal static bool ForgetFolderSigningKeyCache(string dbPath, string folderId) => Forget("signing-key", dbPath, folderId);
    internal static bool ForgetFolderSigningKeyClaimCache(string dbPath, string folderId) => Forget("signing-key-claim", dbPath, folderId);

    private static bool Forget(string region, string dbPath, string folderId) =>
        Entries.TryRemove((region, dbPath, folderId), out _);
}
