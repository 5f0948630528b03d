using System;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Progress sink for a single share upload attempt. Both callbacks are posted to the UI thread
    /// and handed to the window together with the attempt they belong to.
    /// </summary>
    private sealed class ShareUploadProgressSink : IShareLinkUploadProgress, IProgress<int>
    {
        /// <summary>
        /// Each report is re-posted through Dispatcher.UIThread.Post, so percent updates reach the
        /// window on the UI thread even when the upload reports from a worker thread.
        /// </summary>
        private readonly IProgress<int> _percent;
        private readonly IProgress<bool> _restart;

        /// <summary>
        /// The attempt number is captured in both callbacks, so the window can match every update
        /// to the attempt that produced it.
        /// </summary>
        public ShareUploadProgressSink(MainWindow window, long attempt)
        {
            _percent = new DispatchProgress<int>(value => window.ApplyShareUploadProgress(attempt, value));
            _restart = new DispatchProgress<bool>(_ => window.ShowShareUploadStartingOver(attempt));
        }

        public void Report(int value) => _percent.Report(value);

        /// <summary>
        /// The bool payload carries no meaning; the callback ignores it and only signals that the
        /// upload is starting over.
        /// </summary>
        public void ReportNoRetainedChunks() => _restart.Report(true);
    }

    /// <summary>
    /// <see cref="IProgress{T}"/> that always runs its callback on the UI thread, no matter who reports.
    /// </summary>
    private sealed class DispatchProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Post queues the callback and returns at once, so Report never blocks the caller and
        /// updates run later, in posting order.
        /// </summary>
        public void Report(T value) => Dispatcher.UIThread.Post(() => report(value));
    }

    private sealed partial record OwnDeviceKeyContext;

    /// <summary>The full send journey. <c>Settled</c> carries what was actually sent; <c>End</c> is how the journey ended.</summary>
    private sealed record ShellSendResult(SendSettledEventArgs Settled, ShellActions.ManualSendEnd End)
    {
        /// <summary>
        /// The verdict derived from what was sent and how the journey ended.
        /// </summary>
        public ShellActions.ShellSendVerdict Verdict =>
            ShellActions.ShellSendFlow.Classify(Settled?.Sent, End);
    }

    /// <summary>One share upload's inputs.</summary>
    /// <remarks>SendLinkEmail false creates the link without mailing it to RecipientEmail.</remarks>
    internal sealed record ShareUploadRequest(
        string ServerUrl, string FilePath, string RecipientEmail, int ExpiryHours, string NoteText = "", bool FromSend = true,
        bool SendLinkEmail = true)
    {
        /// <summary>
        /// A share of a ready local file or folder: the server is given when the upload starts,
        /// recipient and expiry through the initializer. Title and hint head the share overlay.
        /// </summary>
        public ShareUploadRequest(string FilePath, string Title, string Hint, bool IsFolder)
            : this(string.Empty, FilePath, string.Empty, 0, string.Empty, false)
        {
            this.Title = Title;
            this.Hint = Hint;
            this.IsFolder = IsFolder;
        }

        public string? Title { get; init; }
        public string? Hint { get; init; }
        public bool IsFolder { get; init; }
    }
}
