using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What <c>POST /me/device-folder-profiles/apply</c> applied to this device.</summary>
public sealed record DeviceFolderProfileApplyResult(
    [property: JsonPropertyName("enabledFolderCount")] int EnabledFolderCount);
