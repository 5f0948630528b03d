/*
 * Declares immutable records passed between the server's routes: a manual transfer batch,
 * share-link upload metadata and its completion request, a change acknowledgement and a
 * refresh-token request. On the batch record, JsonIgnore keeps ManifestJson, ItemsHash and the
 * BatchId alias out of serialized JSON.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Server;

#region Models

/// <summary>
/// Timestamps are held as strings, and ManifestJson and ItemsHash default to null, so callers can
/// build the record without them.
/// </summary>
internal sealed record ManualTransferBatchRecord(
    string Id,
    string ClientBatchId,
    string SenderDeviceId,
    string ReceiverDeviceId,
    int ItemCount,
    string Status,
    string CreatedAtUtc,
    string CommittedAtUtc,
    string ExpiresAtUtc,
    [property: JsonIgnore] string? ManifestJson = null,
    [property: JsonIgnore] string? ItemsHash = null)
{
    /// <summary>The batch id under the name the create route reads.</summary>
    [JsonIgnore]
    public string BatchId => Id;
}

internal sealed record ShareLinkUploadCompleteRequest(string? ContentHash = null);

/// <summary>
/// The last four parameters have defaults, with EncryptionVersion defaulting to 0, so positional
/// construction can omit them.
/// </summary>
internal sealed record ShareLinkUploadMeta(
    string UploadId,
    string UserId,
    string DeviceId,
    string FileName,
    long SizeBytes,
    long ChunkSizeBytes,
    int TotalChunks,
    int ExpiresInHours,
    int? MaxDownloads,
    string? RecipientEmail,
    string CreatedAtUtc,
    string? ContentHash = null,
    string? NoteText = null,
    int EncryptionVersion = 0,
    string? OperationId = null);

internal sealed record ChangeAckRequest(string DeviceId, long Cursor);

internal sealed record AuthRefreshTokenRequest(string DeviceId, string RefreshToken);
#endregion
