namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The outcome of one clipboard publish or clear through <see cref="IClipboardAdapter"/>:
/// whether it landed, the adapter's reason when it did not, and the original exception if one
/// was thrown (callers rethrow it with its stack trace kept).
/// </summary>
internal sealed record ClipboardPublicationResult(bool Succeeded, string? Reason = null, Exception? Error = null);
