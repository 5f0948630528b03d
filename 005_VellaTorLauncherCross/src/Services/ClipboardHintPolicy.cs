namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How strongly a new-clip hint should surface, purely as a function of the last toast.
/// </summary>
internal static class ClipboardHintPolicy
{
    /// <summary>No hint may toast within this window of the last one.</summary>
    internal static readonly TimeSpan ToastWindow = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The comparison is inclusive, so a gap of exactly 20 seconds toasts. A last toast in the
    /// future makes the gap negative, so it only logs.
    /// </summary>
    internal static ClipboardHintDelivery Decide(DateTime nowUtc, DateTime lastToastAtUtc) =>
        nowUtc - lastToastAtUtc >= ToastWindow
            ? ClipboardHintDelivery.Toast
            : ClipboardHintDelivery.LogOnly;
}
