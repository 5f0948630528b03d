/*
 * Outcomes and choices in clipboard work: verifying a copy by readback, delivering a hint,
 * deleting history, choosing a snapshot format, and write failures. Text is an alias of PlainText,
 * so both names have the same value.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardCopyVerificationResult
{
    Copied,
    WriteFailed,
    ReadbackMismatch,
    ReadbackUnavailable,
    NoReadableValue,
    TimedOut,
}

internal enum ClipboardHintDelivery
{
    Toast,
    LogOnly,
}

internal enum ClipboardHistoryDeleteOutcome
{
    Ignored,
    Failed,
    Deleted,
    DeletedPreferenceNotSaved,
    /// <summary>The user declined the delete confirmation.</summary>
    Cancelled,
}

public enum ClipboardSnapshotChoice
{
    Nothing,
    PlainText,
    RichText,
    Image,
    Text = PlainText,
}

internal enum ClipboardWriteFailure
{
    None,
    ProviderUnavailable,
    WriteRefused,
    Timeout,
    ShuttingDown,
}
