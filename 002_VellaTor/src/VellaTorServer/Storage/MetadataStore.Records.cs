/*
 * Defines two immutable positional records that carry storage metadata, one for change events and
 * one for trash entries, with value-based equality.
 */
namespace VellaTorServer.Storage;

/// <summary>
/// The parameters from LogicalSizeBytes onward default to null, so callers may omit them. The four
/// JsonIgnore identifiers are left out by System.Text.Json serialization, while the UploadedBy and
/// ActedBy values and their scopes are still written.
/// </summary>
internal sealed record ChangeEventRecord(
    long EventId,
    string RecordId,
    string RelativePath,
    int Version,
    ChangeOperationType Operation,
    bool IsDeleted,
    string? RenamedToRelativePath,
    string? ContentHash,
    long SizeBytes,
    string? UploadOperationId,
    DateTimeOffset CreatedAtUtc,
    string FolderId,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null,
    string? UploadedBy = null,
    string? UploadedByScope = null,
    string? ActedBy = null,
    string? ActedByScope = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string? AuthorUserId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string? AuthorDeviceId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string? ActorUserId = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string? ActorDeviceId = null);

/// <summary>
/// No parameter has a default, so every value must be passed, though RestoredAtUtc and
/// RestoreRecordId may be null.
/// </summary>
internal sealed record TrashItemRecord(
    string Id,
    string RelativePath,
    string DeletedRecordId,
    int DeletedVersion,
    DateTimeOffset DeletedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? RestoredAtUtc,
    string? RestoreRecordId,
    string FolderId);
