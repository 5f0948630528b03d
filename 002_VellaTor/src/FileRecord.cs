/*
 * Immutable positional record for one stored file version: paths, size, hash, version number,
 * deletion and rename state, plus optional delta-transfer and logical or wire size and hash
 * fields; JsonIgnore keeps the author and actor user and device ids out of System.Text.Json
 * output.
 */
using System;

/// <summary>
/// TransferType defaults to "full" and every later parameter to null, so a record can be built from
/// the first eleven values alone.
/// </summary>
internal sealed record FileRecord(
    string Id,
    string RelativePath,
    string OriginalFileName,
    string StoredFileName,
    long Size,
    string ContentHash,
    int Version,
    DateTimeOffset UploadedAtUtc,
    bool IsDeleted,
    string RenamedToRelativePath,
    string FolderId,
    string TransferType = "full",
    string BaseBlobHash = null,
    string DeltaStoredFileName = null,
    long? LogicalSizeBytes = null,
    string LogicalContentHash = null,
    long? WireSizeBytes = null,
    string WireContentHash = null,
    // Owner identity columns are excluded from JSON serialization.
    [property: System.Text.Json.Serialization.JsonIgnore] string AuthorUserId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string AuthorDeviceId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string ActorUserId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string ActorDeviceId = null,
    string UploadedByScope = null,
    string ActedBy = null,
    string ActedByScope = null
)
{
}
