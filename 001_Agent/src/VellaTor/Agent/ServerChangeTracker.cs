/*
 * Immutable records for a page of server change events: the cursor values and count, plus each
 * event's path, version, deletion or rename target, hashes and sizes.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>
/// ResetEpoch defaults to 0 when a caller omits it.
/// </summary>
internal sealed record ServerChangesEnvelope(long Since, long NextCursor, int Count, List<ServerChangeEvent> Events, long ResetEpoch = 0);

/// <summary>
/// Only the four trailing logical and wire members are optional, defaulting to null.
/// </summary>
internal sealed record ServerChangeEvent(
    long EventId,
    string RecordId,
    string RelativePath,
    int Version,
    int Operation,
    bool IsDeleted,
    string RenamedToRelativePath,
    string ContentHash,
    long SizeBytes,
    string UploadOperationId,
    DateTimeOffset CreatedAtUtc,
    long? LogicalSizeBytes = null,
    string? LogicalContentHash = null,
    long? WireSizeBytes = null,
    string? WireContentHash = null);
