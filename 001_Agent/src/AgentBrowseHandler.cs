/*
 * Immutable records for a pending browse request from a requesting device, and for one listed file
 * or directory entry.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

internal sealed record BrowsePendingItem(
    string RequestId,
    string FolderId,
    string RequesterDeviceId,
    string Path,
    string Kind,
    string? NewName = null,
    DateTimeOffset? ExpiresAtUtc = null);

/// <summary>
/// ModifiedAtUtc is kept as an optional string, not a parsed timestamp.
/// </summary>
internal sealed record AgentBrowseEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long SizeBytes,
    string? ModifiedAtUtc);
