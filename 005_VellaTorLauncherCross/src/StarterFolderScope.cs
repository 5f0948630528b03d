namespace VellaTor.Launcher.Cross;

/// <summary>
/// Only the first three fields are required; every flag defaults to false, exclusions to empty and
/// the removal reason to None.
/// </summary>
public sealed record FolderEntry(
    string LocalPath,
    string FolderId,
    string DisplayName,
    string ExcludePatterns = "",
    bool AutoDiscovered = false,
    bool Received = false,
    bool Paused = false,
    bool RootEstablished = false,
    bool RootMissingParked = false,
    FolderAccessRemovalReason AccessRemovalReason =
        FolderAccessRemovalReason.None,
    bool StarterFolder = false)
{
    /// <summary>An empty entry, filled through the initializer aliases below. Internal so JSON keeps
    /// binding through the positional constructor.</summary>
    internal FolderEntry() : this(string.Empty, string.Empty, string.Empty)
    {
    }

    /// <summary>The folder id (alias of <see cref="FolderId"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => FolderId;

    /// <summary>The local folder path (alias of <see cref="LocalPath"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Path { get => LocalPath; init => LocalPath = value; }

    /// <summary>The folder's display name (alias of <see cref="DisplayName"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name { get => DisplayName; init => DisplayName = value; }
}
public sealed record StoppedFolderBinding(
    string UserId,
    string ServerUrl,
    FolderEntry Folder);
public sealed record AccountFolderBinding(
    string UserId,
    string? AccountEmail,
    FolderEntry Folder);
public sealed record ServerFolderBinding(
    string DeviceId,
    string VirtualPath,
    string FolderId,
    string DisplayName);
/// <summary>
/// LastSeenUtcMs defaults to zero when no sighting time is recorded.
/// </summary>
public sealed record ClipboardDeviceCacheEntry(
    string DeviceId,
    string DeviceName,
    string Platform,
    bool Enabled,
    long LastSeenUtcMs = 0);
