/*
 * Records that System.Text.Json maps to and from agent transport JSON bodies. Each positional
 * parameter carries a JsonPropertyName attribute, so the wire names are camelCase while the C#
 * properties stay PascalCase. Renaming a property is safe, but changing an attribute string
 * changes the JSON contract.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Wraps the entry list, which sits under the single "results" key.
/// </summary>
internal sealed record BatchUploadResponse(
    [property: JsonPropertyName("results")]
    List<BatchUploadResultEntry> Results);

/// <summary>
/// The logical and wire size/hash pairs are optional. Deserializing a manifest that omits them
/// leaves each one null through its parameter default.
/// </summary>
internal sealed record BatchDownloadManifestEntry(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("relativePath")]
    string RelativePath,
    [property: JsonPropertyName("sizeBytes")]
    long SizeBytes,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("logicalSizeBytes")]
    long? LogicalSizeBytes = null,
    [property: JsonPropertyName("logicalContentHash")]
    string? LogicalContentHash = null,
    [property: JsonPropertyName("wireSizeBytes")]
    long? WireSizeBytes = null,
    [property: JsonPropertyName("wireContentHash")]
    string? WireContentHash = null);

/// <summary>
/// Timestamps stay as unparsed strings. ConsumedAtUtc is nullable and is expected to be null while
/// the invite is unconsumed.
/// </summary>
internal sealed record InviteResolveResponse(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("inviteId")]
    string InviteId,
    [property: JsonPropertyName("folderId")]
    string FolderId,
    [property: JsonPropertyName("createdByDeviceId")]
    string CreatedByDeviceId,
    [property: JsonPropertyName("createdByDeviceName")]
    string CreatedByDeviceName,
    [property: JsonPropertyName("expiresAtUtc")]
    string ExpiresAtUtc,
    [property: JsonPropertyName("consumedAtUtc")]
    string? ConsumedAtUtc);

/// <summary>
/// MembershipStatus becomes "active" when the JSON omits it. The two folder-key fields become null
/// when absent.
/// </summary>
internal sealed record InviteConsumeResponse(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("inviteId")]
    string InviteId,
    [property: JsonPropertyName("folderId")]
    string FolderId,
    [property: JsonPropertyName("consumedAtUtc")]
    string ConsumedAtUtc,
    [property: JsonPropertyName("joinRequestId")]
    string JoinRequestId,
    [property: JsonPropertyName("pollToken")]
    string PollToken,
    [property: JsonPropertyName("device")]
    AgentDeviceRegistrationResponse Device,
    [property: JsonPropertyName("e2eFolderKeyCiphertext")]
    string? E2eFolderKeyCiphertext = null,
    [property: JsonPropertyName("e2eFolderKeyNonce")]
    string? E2eFolderKeyNonce = null,
    [property: JsonPropertyName("membershipStatus")]
    string MembershipStatus = "active");
