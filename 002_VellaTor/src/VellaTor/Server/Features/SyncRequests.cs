/*
 * Positional records for the sync endpoints: delete, restore and rename bodies, a batch of loosely
 * typed operations with a result per operation, and a trash entry, with validation attributes
 * aimed at the generated properties via the property target.
 */
using System.ComponentModel.DataAnnotations;

namespace VellaTor.Server.Features;

/// <summary>
/// RestoredAtUtc is the only nullable timestamp.
/// </summary>
internal sealed record TrashItemRecord(
    string Id,
    string RelativePath,
    string DeletedRecordId,
    int DeletedVersion,
    DateTimeOffset DeletedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? RestoredAtUtc,
    string RestoreRecordId,
    string FolderId);

/// <summary>
/// IsPrefix defaults to false when the caller omits it.
/// </summary>
internal sealed record DeleteRequest(
    [property: Required, MaxLength(1000)] string RelativePath,
    bool IsPrefix = false);

internal sealed record RestoreRequest(
    [property: Required, MaxLength(1000)] string RelativePath);

internal sealed record RenameRequest(
    [property: Required, MaxLength(1000)] string OldRelativePath,
    [property: Required, MaxLength(1000)] string NewRelativePath);

// ── Batch changes ─────────────────────────────────────────────────────────

internal sealed record ChangesBatchOp(
    [property: Required] string Op,
    string? RelativePath = null,
    bool IsPrefix = false,
    string? OldRelativePath = null,
    string? NewRelativePath = null);

/// <summary>
/// MaxLength(500) caps the list at 500 operations when validated.
/// </summary>
internal sealed record ChangesBatchRequest(
    [property: Required, MaxLength(500)] List<ChangesBatchOp> Ops);

/// <summary>
/// Version is a non-nullable long.
/// </summary>
internal sealed record ChangesBatchOpResult(
    string Op,
    bool Ok,
    string Status,
    string? RelativePath,
    string? OldRelativePath,
    string? NewRelativePath,
    long Version);
