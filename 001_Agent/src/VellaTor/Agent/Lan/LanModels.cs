using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.Lan;

/// <summary>
/// File entry served by a peer in its file list.
/// </summary>
internal sealed record LanFileInfo(string RelativePath, string ContentHash, long Size, int Version);

/// <summary>
/// Change notification sent from a peer about a written file.
/// </summary>
internal sealed record LanNotification(string RelativePath, string ContentHash, long Size, string DeviceId);

/// <summary>
/// Announcement broadcast by a peer over UDP for peer discovery.
/// </summary>
internal sealed class LanAnnounceMessage
{
    /// <summary>
    /// Unset string properties default to empty rather than null, so a partial announcement still
    /// deserializes with non-null strings.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = "";

    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = "";

    /// <summary>
    /// Port and Version default to 0 when absent from the JSON.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
