namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>The outcome of an approval request: a join request id when it
/// succeeded, otherwise an error code.</summary>
internal sealed record OwnDeviceKeyApprovalRequestOutcome(
    string? JoinRequestId,
    string? ErrorCode,
    bool Reused)
{
    /// <summary>
    /// Success depends only on the id; ErrorCode is not checked, so an outcome with an id counts as
    /// succeeded even if it also has an error code.
    /// </summary>
    public bool Succeeded => JoinRequestId is not null;
}
