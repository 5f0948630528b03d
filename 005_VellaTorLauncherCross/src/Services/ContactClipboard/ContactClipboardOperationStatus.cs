namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardOperationStatus
{
    Succeeded,
    Blocked,
    ApplyUnknown,
    RetryableFailure,
    Failed,
}
