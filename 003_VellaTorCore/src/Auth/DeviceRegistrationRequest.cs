using System.Text.Json.Serialization;

namespace VellaTor.Core.Auth;

/// <summary>Body of <c>POST /devices/register</c>.</summary>
public sealed record DeviceRegistrationRequest(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string PublicKey,
    bool E2eSupported = false, string? E2ePublicKey = null, bool ClipboardE2eSupported = false,
    bool IsServerAgent = false, bool? FullFolderSyncSupported = null)
{
    // The launcher's clipboard-session registration (ClipboardSyncService) writes these fields in
    // snake_case; the agent writes them in camelCase.
    [JsonPropertyName("device_id")] public string? LauncherDeviceId { init => DeviceId = value!; }
    [JsonPropertyName("user_id")] public string? LauncherUserId { init => UserId = value!; }
    [JsonPropertyName("device_name")] public string? LauncherDeviceName { init => DeviceName = value!; }
    [JsonPropertyName("public_key")] public string? LauncherPublicKey { init => PublicKey = value!; }
}
