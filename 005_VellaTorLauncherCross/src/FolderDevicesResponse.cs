using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The devices of one shared folder's roster, in the account roster's device shape.
/// ServerClockOffset stays null unless the reader sets it after deserialization, so callers must
/// handle null.
/// </summary>
public sealed record FolderDevicesResponse(
    IReadOnlyList<AccountDeviceInfo> Devices)
{
    /// <summary>
    /// Non-serialized. Offset between the server clock and the local clock,
    /// set after the response has been read.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? ServerClockOffset { get; init; }
}
