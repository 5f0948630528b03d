/*
 * Shapes for JSON bodies of the contacts snapshot, contact presence and folder overview responses,
 * each property bound to its wire name through JsonPropertyName. Reference types are nullable, so
 * absent fields deserialize to null.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// <c>GET /me/contacts?revision=…</c> — last-known contact book for the shell.
/// </summary>
public sealed class MeContactsSnapshotWire
{
    /// <summary>
    /// Revision of the snapshot the server returned; 0 if the field is absent.
    /// </summary>
    [JsonPropertyName("snapshotRevision")]
    public long SnapshotRevision { get; set; }

    [JsonPropertyName("capability")]
    public string? Capability { get; set; }

    /// <summary>
    /// Null when the response omits the list, as distinct from an empty list.
    /// </summary>
    [JsonPropertyName("contacts")]
    public List<ContactSummaryWire>? Contacts { get; set; }

    /// <summary>Optional global overview.</summary>
    [JsonPropertyName("folderOverviews")]
    public List<FolderOverviewWire>? FolderOverviews { get; set; }

    [JsonPropertyName("contactFolderAccesses")]
    public List<ContactFolderAccessWire>? ContactFolderAccesses { get; set; }
}

/// <summary><c>GET /me/contacts/{accountId}/presence</c>.</summary>
public sealed class ContactPresenceWire
{
    [JsonPropertyName("state")]
    public string? State { get; set; }
}

/// <summary>One folder row in the global overview.</summary>
public sealed class FolderOverviewWire
{
    [JsonPropertyName("folderId")]
    public string? FolderId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("ownerUserId")]
    public string? OwnerUserId { get; set; }

    [JsonPropertyName("ownerDisplayName")]
    public string? OwnerDisplayName { get; set; }

    [JsonPropertyName("myRole")]
    public string? MyRole { get; set; }

    [JsonPropertyName("membershipStatus")]
    public string? MembershipStatus { get; set; }

    /// <summary>
    /// Defaults to false when the field is missing.
    /// </summary>
    [JsonPropertyName("isOwner")]
    public bool IsOwner { get; set; }

    /// <summary>
    /// Defaults to 0 when the field is missing.
    /// </summary>
    [JsonPropertyName("enabledOwnDeviceCount")]
    public int EnabledOwnDeviceCount { get; set; }
}
