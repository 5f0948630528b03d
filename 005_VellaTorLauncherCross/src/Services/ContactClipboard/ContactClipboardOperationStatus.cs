namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardOperationStatus
{
    Succeeded,
    Blocked,
    ApplyUnknown,
    RetryableFailure,
    Failed,
    /// <summary>The apply waits for the user to confirm the sender's changed identity.</summary>
    NeedsIdentityConfirmation,
}
