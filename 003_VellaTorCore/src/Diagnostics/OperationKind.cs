using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Serialized by name, and default(OperationKind) is FolderSync, the long-running kind.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OperationKind
{
    /// <summary>Long-running per-folder continuous sync; not a bounded transfer.</summary>
    FolderSync = 0,
    ClipboardDelivery = 1,
    ContactTransfer = 2,
    /// <summary>Explicit one-shot upload/download operation.</summary>
    ManualTransfer = 3,
    /// <summary>Checks one/all folders to determine whether there is current work.</summary>
    SyncCheck = 4
}
