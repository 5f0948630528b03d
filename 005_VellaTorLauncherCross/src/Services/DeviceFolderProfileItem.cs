using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One of the account's other devices whose folder selection can be copied here
/// (a row of <c>GET /me/device-folder-profiles</c>).</summary>
public sealed record DeviceFolderProfileItem(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("enabledFolderCount")] int EnabledFolderCount,
    [property: JsonPropertyName("lastSeenAtUtc")] DateTimeOffset LastSeenAtUtc);
