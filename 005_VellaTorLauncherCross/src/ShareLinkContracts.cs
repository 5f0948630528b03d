using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

// Begin response for a multipart upload. `ChunkSizeBytes` is the size the server wants
// each uploaded chunk to have.
internal sealed record ShareLinkUploadBeginResponse(
    string UploadId,
    long ChunkSizeBytes,
    int TotalChunks);

// One row of the per-link event log.
internal sealed record ShareLinkEvent(
    string Type,
    string RecipientEmail,
    string IpHash,
    DateTimeOffset AtUtc);

// Wire response for `GET /events`.
internal sealed record ShareLinkEventsResponse(
    string Id,
    IReadOnlyList<ShareLinkEvent> Events);

// Per-link view DTO, under the snake_case names the relay's GET /share-links writes. The
// [JsonIgnore] on OwnerCopy keeps the local copy out of any serialized state, and ToString only
// prints the id.
internal sealed record ShareLinkSummary(
    string? Id,
    [property: JsonPropertyName("original_file_name")] string OriginalFileName,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("max_downloads")] int? MaxDownloads,           // null = unlimited
    [property: JsonPropertyName("download_count")] int DownloadCount,
    [property: JsonPropertyName("created_at_utc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("expires_at_utc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("revoked_at_utc")] DateTimeOffset? RevokedAtUtc,
    [property: JsonPropertyName("recipient_email")] string RecipientEmail,
    [property: JsonPropertyName("viewed_count")] int ViewedCount,
    [property: JsonPropertyName("downloaded_count")] int DownloadedCount,
    [property: JsonPropertyName("unique_viewers")] int UniqueViewers,
    [property: JsonPropertyName("unique_downloaders")] int UniqueDownloaders,
    // The user-typed note set at creation.
    [property: JsonPropertyName("note_text")] string? NoteText = null)
{
    /// <summary>
    /// The owner's copy is attached in memory only; without this attribute System.Text.Json would
    /// serialize it, sending or storing the url and source path with the summary.
    /// </summary>
    [JsonIgnore]
    public ShareLinkLocalContent? OwnerCopy { get; init; }

    /// <summary>
    /// The role this device played on the link as the relay reports it ("sender" for links this
    /// device created); null when the relay omits it.
    /// </summary>
    public string? Actor { get; init; }

    /// <summary>
    /// The record's generated ToString would print every member, including NoteText and
    /// RecipientEmail; this override limits output to the id, which may be null.
    /// </summary>
    public override string ToString() => "ShareLinkSummary (" + Id + ")";
}
