using System.Text.Json.Serialization;

namespace VellaTor.Server;

/// <summary>What <c>POST /me/device-folder-profiles/apply</c> applied to the caller device.</summary>
internal sealed record DeviceFolderProfileApplyResult(
    [property: JsonPropertyName("enabledFolderCount")] int EnabledFolderCount);
