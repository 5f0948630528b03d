namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardDeviceGrantStatus
{
    ApprovedByGrant,
    NoGrantNeeded,
    ConfirmationRequired,
    Imported,
    Failed,
    Inspected,
    Blocked,
}
