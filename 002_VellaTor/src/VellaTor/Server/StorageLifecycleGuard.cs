using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Hooks called at fixed points of storage object deletion and publication, so the order of those
/// steps can be observed.
/// </summary>
internal interface IStorageObjectDeletionDebugHook
{
    void AfterMissingBarrierRead(string storedFileName);

    // Lifecycle authority / DLCK(shared) for hash payload read and unique existence probes, before recheck and directory probe.
    void BeforeBarrierProtectedFilesystemRead(string storedFileName);

    // V3->non-V3 or V3->FENCE write authority is held; unique file operation is the next boundary.
    void AfterWriteDecisionLocked(string hash);

    void AfterTx0Committed(string hash, StorageObjectWriteKind kind);

    void BeforePublicationCommit(string hash);
}

internal sealed class PhysicalSidecarDeleteSource
{
    public PhysicalSidecarDeleteSource(string filePath, FileStream source, long length, DateTime lastWriteUtc)
    {
        FilePath = filePath;
        Source = source;
        Length = length;
        LastWriteUtc = lastWriteUtc;
    }

    public string FilePath { get; }

    public FileStream Source { get; }

    public long Length { get; }

    public DateTime LastWriteUtc { get; }
}

internal static class UploadStateCommandExtensions
{
    public static bool MatchesEncodedStoragePath(string encodedPath, string candidate)
    {
        return UploadStateCodec.MatchesEncodedStoragePath(encodedPath, candidate);
    }
}
