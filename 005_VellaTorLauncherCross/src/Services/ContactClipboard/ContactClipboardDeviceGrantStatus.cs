namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardDeviceGrantStatus
{
    ApprovedByGrant,
    /// <summary>The approval pieces' name for <see cref="ApprovedByGrant"/>: the grant was shared with the relay.</summary>
    Shared = ApprovedByGrant,
    /// <summary>The recovery pieces' name for <see cref="ApprovedByGrant"/>: its security code still awaits acknowledgement.</summary>
    NeedsAcknowledgement = ApprovedByGrant,
    NoGrantNeeded,
    ConfirmationRequired,
    Imported,
    Failed,
    Inspected,
    Blocked,
}
