using System.Text.Json.Serialization;

namespace VellaTor.Server;

/// <summary>
/// Request to apply another device's folder-sync folder selection to the
/// caller device.
/// </summary>
internal sealed record DeviceFolderProfileApplyRequest(
    [property: JsonPropertyName("sourceDeviceId")] string SourceDeviceId);
