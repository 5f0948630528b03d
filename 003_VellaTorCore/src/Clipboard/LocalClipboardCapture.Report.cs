using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Clipboard;

public static partial class LocalClipboardCapture
{
    /// <summary>
    /// Reports a discarded rich capture once per discard reason for the life of the process. The
    /// notice names only the reason and exception type, never clipboard content.
    /// </summary>
    private static void Report(Exception error)
    {
        var reason = DiscardReasonOf(error);
        if (!ReportedReasons.TryAdd(reason, 0))
            return;
        Interlocked.Increment(ref _noticesSent);
        Telemetry.CaptureNotice(
            $"Rich clipboard capture discarded ({reason}, {error.GetType().Name}); plain text kept.",
            "clipboard-capture",
            "clipboard-rich-discarded", reason);
    }
}
