/*
 * Defines the inputs and per-request state for relaying folder browse operations and agent
 * commands between a requester device and a target device, plus the sync-check and
 * diagnostic-consent payloads. The records are immutable inputs. The two classes fix their
 * identity fields at construction with required init-only properties, while status, expiry and
 * result fields stay settable afterwards.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Web;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;
using VellaTor.Server;
using VellaTor.Core;

internal sealed record BrowseCreateRequest(string FolderId, string Path, string Kind, string? NewName = null);
internal sealed record BrowseResultRequest(bool Ok, string Error, List<BrowseEntry> Entries);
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
    /// Starts as "pending" and has a setter, so the status changes over the request's life while
    /// its identity fields cannot.
    /// </summary>
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Required when the object is built but, unlike in AgentCommandRequest, settable, so the
    /// deadline can be moved later.
    /// </summary>
    public required DateTimeOffset ExpiresAtUtc { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public IReadOnlyList<BrowseEntry>? Entries { get; set; }
    public string? FileName { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? FileSha256 { get; set; }
    /// <summary>
    /// These four flags are independent booleans that all default to false.
    /// </summary>
    public bool HasBlob { get; set; }
    public bool FileUploadInProgress { get; set; }
    public bool CleanupInProgress { get; set; }
    public bool IsInvalidated { get; set; }
    /// <summary>
    /// Nullable and unset by default.
    /// </summary>
    public StagedCapReservation? PayloadCapacityReservation { get; set; }
}
internal sealed record AgentCommandCreateRequest(string Type, JsonElement? Payload);
internal sealed record AgentCommandAckRequest(string Status, string? ErrorCode, string? Error);
internal sealed class AgentCommandRequest
{
    public required string Id { get; init; }
    public required string TargetDeviceId { get; init; }
    public required string RequesterDeviceId { get; init; }
    public required string UserId { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// Stored as a JSON string, unlike the JsonElement payload that AgentCommandCreateRequest
    /// carries.
    /// </summary>
    public required string PayloadJson { get; init; }
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Init-only, so the expiry is fixed once the command is created.
    /// </summary>
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
internal sealed record SyncCheckStartRequest(string[] FolderIds, bool? Deep, string? Purpose = null);
internal sealed record DiagnosticConsentRequest(string Scope, bool Granted, string[] Capabilities);
internal sealed record SyncCheckReportRequest(SyncCheckFolderReport[] PerFolder);
