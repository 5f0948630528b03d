/*
 * Request shapes for the browse relay, plus a mutable server-side record that tracks one browse
 * request. BrowseCreateRequest and BrowseResultRequest are immutable positional records.
 * BrowseRelayRequest fixes its identity and target fields at creation and leaves its status,
 * result, file and flag fields open to in-place updates.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using VellaTor.Core;
using VellaTor.Server;

internal sealed record BrowseCreateRequest(string FolderId, string Path, string Kind, string? NewName = null, string? Scope = null);
internal sealed record BrowseResultRequest(bool Ok, string? Error, List<BrowseEntry> Entries, string? ReasonCode = null);
/// <summary>
/// The ids, path, kind, new name, scope and CreatedAtUtc are init-only. Every other member can be
/// changed after construction.
/// </summary>
internal sealed class BrowseRelayRequest
{
    public required string Id { get; init; }
    public required string FolderId { get; init; }
    public required string TargetDeviceId { get; init; }
    public required string RequesterDeviceId { get; init; }
    public required string Path { get; init; }
    public required string Kind { get; init; }
    public string? NewName { get; init; }
    /// <summary>
    /// Scope may be null on BrowseCreateRequest, but it is required here.
    /// </summary>
    public required string Scope { get; init; }
    /// <summary>
    /// CreatedAtUtc and LastRequesterPollUtc both start at construction time. ExpiresAtUtc has no
    /// default and must be supplied.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public required DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset LastRequesterPollUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "pending";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? ReasonCode { get; set; }
    public IReadOnlyList<BrowseEntry>? Entries { get; set; }
    public string? FileName { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? FileSha256 { get; set; }
    public bool HasBlob { get; set; }
    public bool FileUploadInProgress { get; set; }
    public bool CleanupInProgress { get; set; }
    public bool IsInvalidated { get; set; }
    public StagedCapReservation? PayloadCapacityReservation { get; set; }
}
