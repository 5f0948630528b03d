using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Only Status is required; the error code and the other details default to null or false.
/// </summary>
internal sealed record ContactClipboardDeviceGrantOutcome(
    ContactClipboardDeviceGrantStatus Status,
    string? ErrorCode = null,
    string? SecurityCode = null,
    bool ConfirmationRecorded = false,
    string? Cause = null,
    Guid? JoinRequestId = null)
{
    /// <summary>
    /// Any status other than Failed counts as success, so newly added statuses succeed by default.
    /// </summary>
    public bool Succeeded => Status != ContactClipboardDeviceGrantStatus.Failed;
}
