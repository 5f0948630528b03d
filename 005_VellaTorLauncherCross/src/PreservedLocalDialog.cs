/*
 * Shows a modal listing the local entries a sync cycle preserved, and lets the user keep each one
 * or accept its remote deletion, one row at a time or as a batch of selected rows. The constructor
 * builds rows from a presentation assembled from the per-folder listings. It also records how many
 * reported entries were left unlisted and which folders are unknown or missing their root. Each
 * action writes a token-tagged request through PreservedLocalRequestQueue, then polls the same
 * queue for the verdict keyed by that token. The verdict decides whether the row is removed,
 * marked stale, or re-enabled with a failure status. Closing the window cancels a shared lifetime
 * token, which stops every pending poll.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross
{
    /// <summary>
    /// Modal for local entries a sync cycle preserved. Each entry stays here until
    /// the user makes one of two explicit choices: keep locally, or accept remote
    /// deletion.
    ///
    /// Renders only agent-produced preserved-local records. Each button writes one
    /// fixed-token request under the folder's correlation root and waits for the
    /// agent's verdict. The local file manager is opened for the exact local entry
    /// path.
    /// </summary>
    public partial class PreservedLocalDialog : Window
    {
        /// <summary>How long to wait for the agent's verdict before showing the
        /// request as unanswered rather than failed.</summary>
        internal static TimeSpan ResultTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Agent poll cadence.</summary>
        internal static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

        internal static readonly TimeSpan HeldEditCompletionTimeout = TimeSpan.FromMinutes(3);

        /// <summary>One cell of the modal. Records are seeded from the presentation on
        /// open and mutated in place as per-row verdicts arrive. A resolved row is removed;
        /// a failed row stays actionable with its status surfaced.</summary>
        public sealed class Row : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field for IsSelected; the setter raises PropertyChanged so the dialog's
            /// selection bar can recount.
            /// </summary>
            private bool _isSelected;

            /// <summary>Stored path relative to the folder's local root.</summary>
            public string RelativePath { get; init; } = string.Empty;
            /// <summary>Folder local root; pairs with the path for reveal-in-folder.</summary>
            public string FolderRoot { get; init; } = string.Empty;
            /// <summary>The per-folder correlation root the fixed-token request is
            /// written under; carried from the presented entry.</summary>
            public string ServiceRoot { get; init; } = string.Empty;
            /// <summary>
            /// The constructor sets Headline to the relative path and Detail to a localized line
            /// naming the folder.
            /// </summary>
            public string Headline { get; init; } = string.Empty;
            public string Detail { get; init; } = string.Empty;

            private string _statusText = string.Empty;
            public string StatusText
            {
                get => _statusText;
                // HasStatus is derived from the same field, so its change is raised here too;
                // otherwise a bound status line would not appear or hide.
                set { _statusText = value; Raise(); Raise(nameof(HasStatus)); }
            }
            public bool HasStatus => !string.IsNullOrEmpty(_statusText);

            private bool _isActionable = true;
            /// <summary>False while a request is in flight or after the row
            /// has resolved away; actions are disabled synchronously before the
            /// request writes.</summary>
            public bool IsActionable
            {
                get => _isActionable;
                set { _isActionable = value; Raise(); }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; Raise(); }
            }

            /// <summary>
            /// The dialog subscribes to this per row to refresh the bulk-action buttons.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;
            private void Raise([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Counts listed rows plus reported-but-unlisted entries, summed in long and capped at
        /// int.MaxValue. Example: 3 rows and 5 unlisted give 8.
        /// </summary>
        public int RemainingCount =>
            (int)Math.Min((long)int.MaxValue, _rows.Count + (long)_unlistedCount);
        /// <summary>
        /// Raised with the new RemainingCount only when a row is removed after a resolved verdict.
        /// </summary>
        public event Action<int>? RemainingCountChanged;
        /// <summary>
        /// Cancelled when the window closes; every wait loop and every RequestAsync continuation
        /// checks it.
        /// </summary>
        private readonly CancellationTokenSource _dialogLifetime = new();

        /// <summary>Mutable so an action can remove a row in place once the
        /// agent confirms resolution.</summary>
        private readonly ObservableCollection<Row> _rows = new();
        /// <summary>
        /// Set when a missing-root or unknown-folder banner was shown; with _anyTruncated it blocks
        /// the "all reviewed" empty state.
        /// </summary>
        private bool _anyUnknown;
        private bool _anyTruncated;
        private int _unlistedCount;
        /// <summary>
        /// True while ApplyBulkAsync runs; single-row and selection handlers return early while it
        /// is set.
        /// </summary>
        private bool _batchInFlight;

        public PreservedLocalDialog()
        {
            InitializeComponent();
            // Cancelling here makes pending polls return null, and RequestAsync then exits without
            // touching rows of a closed window.
            Closed += (_, _) => _dialogLifetime.Cancel();
        }

        public PreservedLocalDialog(
            IReadOnlyList<(string Label, string LocalRoot)> folders) : this()
        {
            // The listing reader and a directory-existence check are passed in; Build uses them to
            // gather entries, totals and problem folders.
            var item = PreservedLocalPresentation.Build(
                folders,
                PreservedLocalListing.TryRead,
                Directory.Exists);
            foreach (var entry in item.Entries)
            {
                var row = new Row
                {
                    RelativePath = entry.RelativePath,
                    FolderRoot = entry.FolderRoot,
                    ServiceRoot = entry.ServiceRoot,
                    Headline = entry.RelativePath,
                    Detail = Loc.TF("PreservedLocal_Detail", entry.FolderDisplayName),
                };
                // Subscribed before the row is added so later selection and actionability changes
                // refresh the bulk bar.
                row.PropertyChanged += RowPropertyChanged;
                _rows.Add(row);
            }
            // Entries the agent reported beyond those listed. Example: 120 reported and 100 rows
            // give 20; 90 reported and 100 rows clamp to 0.
            _unlistedCount = (int)Math.Clamp(
                item.TotalReported - (long)_rows.Count,
                0,
                int.MaxValue);
            // Any unlisted entry counts as truncation even when the presentation did not flag it.
            _anyTruncated = item.AnyTruncated || _unlistedCount > 0;
            // At most two lines: one for folders whose root is missing, one for unknown folders.
            var unknown = new List<string>(2);
            if (item.MissingRootFolders.Count > 0)
                unknown.Add(string.Join(", ", item.MissingRootFolders)
                    + ": " + Loc.T("Dash_Attention_RootMissing"));
            if (item.UnknownFolders.Count > 0)
                unknown.Add(Loc.TF("PreservedLocal_Unknown",
                    string.Join(", ", item.UnknownFolders)));
            if (unknown.Count > 0)
            {
                UnknownText.Text = string.Join("\n", unknown);
                UnknownBanner.IsVisible = true;
                _anyUnknown = true;
            }
            if (_anyTruncated)
            {
                // Shows how many rows are listed against the full remaining total, e.g. "100" of
                // "120".
                TruncatedText.Text = Loc.TF("PreservedLocal_Truncated",
                    _rows.Count.ToString("N0"), RemainingCount.ToString("N0"));
                TruncatedText.IsVisible = true;
            }
            // Provisional title; UpdateEmptyState below rewrites it from the same counts.
            TitleText.Text = Loc.TF("PreservedLocal_Title",
                RemainingCount.ToString("N0"));

            PreservedItems.ItemsSource = _rows;
            UpdateEmptyState();

            CloseButton.Click += (_, _) => Close();
            // Binds Escape to the same close path as the Close button.
            EscapeDismiss.Bind(this, CloseButton);
        }

        private async void KeepClicked(object? sender, RoutedEventArgs e)
        {
            if (_batchInFlight) return;
            // Row buttons live in the item template, so the clicked control's DataContext is the
            // Row.
            if (RowOf(sender) is not { } row) return;
            await RequestAsync(row, "keep");
        }

        private async void AcceptDeleteClicked(object? sender, RoutedEventArgs e)
        {
            if (_batchInFlight) return;
            if (RowOf(sender) is not { } row) return;
            await RequestAsync(row,
                "accept-delete");
        }

        private void SelectAllClicked(object? sender, RoutedEventArgs e)
        {
            if (_batchInFlight) return;
            // Only rows that can act take part in the toggle. If any of them is unselected, all
            // are selected; if all are already selected, all are cleared.
            var selectable = _rows.Where(row => row.IsActionable).ToList();
            bool selectAll = selectable.Any(row => !row.IsSelected);
            foreach (var row in selectable)
                row.IsSelected = selectAll;
        }

        private void ClearSelectionClicked(object? sender, RoutedEventArgs e)
        {
            if (_batchInFlight) return;
            foreach (var row in _rows)
                row.IsSelected = false;
        }

        private async void KeepSelectedClicked(object? sender, RoutedEventArgs e)
            => await ApplyBulkAsync("keep");

        private async void AcceptDeleteSelectedClicked(
            object? sender,
            RoutedEventArgs e)
            => await ApplyBulkAsync(
                "accept-delete");

        /// <summary>Reveals the exact local entry in the OS file manager.</summary>
        private void OpenFolderClicked(object? sender, RoutedEventArgs e)
        {
            if (RowOf(sender) is not { } row) return;
            var entryPath = Path.Combine(row.FolderRoot, row.RelativePath);
            // On failure a general error line is shown; the next RequestAsync hides it again.
            if (!Controls.FolderOpener.TryRevealInFolder(entryPath))
            {
                ErrorText.Text = Loc.T("PreservedLocal_OpenFolderError");
                ErrorText.IsVisible = true;
            }
        }

        /// <summary>
        /// One row's fixed-token request. An absent result after the bounded wait
        /// is shown as silence, never as a resolution.
        /// </summary>
        private async Task RequestAsync(Row row, string action)
        {
            // The row is deselected and disabled before the request is written, so a second click
            // or a bulk pass cannot send a duplicate request for it.
            ErrorText.IsVisible = false;
            row.IsSelected = false;
            row.IsActionable = false;
            row.StatusText = Loc.T("PreservedLocal_Working");
            UpdateSelectionUi();

            // A fresh 32-hex-digit token per request; the verdict is looked up under this token,
            // so each request matches only its own result.
            var token = Guid.NewGuid().ToString("N");
            if (!PreservedLocalRequestQueue.TryWriteRequest(
                    row.ServiceRoot,
                    new PreservedLocalRequest(token, row.RelativePath, action)))
            {
                // Nothing was queued, so the row is re-enabled for a retry and the failure is
                // logged.
                row.StatusText = Loc.T("PreservedLocal_RequestFailed");
                row.IsActionable = true;
                UpdateSelectionUi();
                Telemetry.CaptureNotice(
                    $"Preserved-local request could not be written for "
                    + $"'{row.RelativePath}' ({action}).",
                    "preserved-local-ui",
                    "preserved-local-request-not-written");
                return;
            }

            var result = await WaitForResultAsync(
                row.ServiceRoot,
                token,
                cancellationToken: _dialogLifetime.Token);
            // The dialog closed during the wait; the row is left untouched.
            if (_dialogLifetime.IsCancellationRequested) return;
            // A resolution that only queued a restore is not final. The code then waits, with no
            // time limit, for the separate restore-completion result until one arrives or the
            // dialog closes.
            if (result?.Outcome == "Resolved" &&
                result.Detail == "restore-queued")
            {
                result = await WaitForRestoreCompletionAsync(
                    row.ServiceRoot,
                    token,
                    _dialogLifetime.Token);
                if (_dialogLifetime.IsCancellationRequested) return;
            }
            // When the action parses to Acknowledge, an AlreadyResolved verdict is turned into
            // StaleRecord. The row then stays with a stale status instead of being removed.
            if (result?.Outcome == "AlreadyResolved" &&
                PreservedLocalResolution.TryParseAction(action, out var parsedAction) &&
                parsedAction == PreservedLocalAction.Acknowledge)
            {
                result = result with
                { Outcome = "StaleRecord", Detail = "restore-no-longer-owned" };
            }
            // No verdict in time: the row keeps the silent status and stays disabled, since the
            // request may still be processed.
            if (result is null)
            {
                row.StatusText = Loc.T("PreservedLocal_AgentSilent");
                Telemetry.CaptureNotice(
                    $"Preserved-local request got no agent verdict within "
                    + $"{ResultTimeout.TotalSeconds:0}s ({action}).",
                    "preserved-local-ui",
                    "preserved-local-no-agent-verdict");
                return;
            }
            switch (result.Outcome)
            {
                case "Resolved":
                case "AlreadyResolved":
                    // Removing the row changes RemainingCount, so the empty state, title and
                    // listeners are updated in that order.
                    _rows.Remove(row);
                    UpdateEmptyState();
                    RemainingCountChanged?.Invoke(RemainingCount);
                    break;
                case "StaleRecord":
                    // A stale row is not re-enabled; only its status changes.
                    row.StatusText = Loc.T("PreservedLocal_Stale");
                    UpdateSelectionUi();
                    break;
                default:
                    // Any other outcome is a failure; the agent's detail is shown when present and
                    // the row can be retried.
                    row.StatusText = string.IsNullOrWhiteSpace(result.Detail)
                        ? Loc.T("PreservedLocal_Failed")
                        : Loc.TF("PreservedLocal_FailedDetail", result.Detail);
                    row.IsActionable = true;
                    UpdateSelectionUi();
                    break;
            }
        }

        /// <summary>
        /// Takes a snapshot of the selected, actionable rows and sends their requests concurrently.
        /// The batch flag blocks other selection and row actions until every request finishes.
        /// </summary>
        private async Task ApplyBulkAsync(string action)
        {
            if (_batchInFlight) return;
            var selected = _rows.Where(row => row.IsSelected && row.IsActionable).ToList();
            if (selected.Count == 0) return;
            _batchInFlight = true;
            UpdateSelectionUi();
            try
            {
                await Task.WhenAll(selected.Select(row => RequestAsync(row, action)));
            }
            finally
            {
                // Cleared in finally so the buttons come back even if a request throws.
                _batchInFlight = false;
                UpdateSelectionUi();
            }
        }

        /// <summary>Polls the folder's correlation root for the agent's result at
        /// the fixed request token until the bounded wait ends or the dialog
        /// closes.</summary>
        internal static async Task<PreservedLocalResult?> WaitForResultAsync(
            string serviceRoot,
            string requestId,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            // Polls until the deadline. Once the loop ends, one final take catches a result that
            // landed during the last delay. Cancellation returns null.
            var deadline = DateTime.UtcNow + (timeout ?? ResultTimeout);
            while (DateTime.UtcNow < deadline)
            {
                var result = PreservedLocalRequestQueue.TryTakeResult(serviceRoot, requestId);
                if (result is not null) return result;
                try
                {
                    await Task.Delay(PollInterval, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            return cancellationToken.IsCancellationRequested
                ? null
                : PreservedLocalRequestQueue.TryTakeResult(serviceRoot, requestId);
        }

        internal static async Task<PreservedLocalResult?> WaitForRestoreCompletionAsync(
            string serviceRoot,
            string requestId,
            CancellationToken cancellationToken,
            TimeSpan? timeout = null)
        {
            // No timeout means waiting until a completion arrives or cancellation. With a timeout,
            // one last take is made at the deadline.
            var deadline = timeout is { } supplied
                ? DateTime.UtcNow + supplied
                : (DateTime?)null;
            while (!cancellationToken.IsCancellationRequested)
            {
                if (deadline is { } bounded && DateTime.UtcNow >= bounded)
                    return PreservedLocalRequestQueue.TryTakeResult(
                        serviceRoot,
                        PreservedLocalRequestQueue.RestoreCompletionId(requestId));
                // The completion is stored under an id derived from the original request token,
                // separate from the first verdict.
                var completion = PreservedLocalRequestQueue.TryTakeResult(
                    serviceRoot,
                    PreservedLocalRequestQueue.RestoreCompletionId(requestId));
                if (completion is not null) return completion;
                try
                {
                    await Task.Delay(PollInterval, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            return null;
        }

        private Row? RowOf(object? sender)
            => (sender as Control)?.DataContext as Row;

        /// <summary>
        /// Only an empty list with nothing unknown or incomplete may show the "all reviewed" state.
        /// </summary>
        internal static bool MayClaimAllReviewed(int remainingRows, bool anyUnknown) =>
            remainingRows == 0 && !anyUnknown;

        /// <summary>
        /// Example: 0 remaining with incomplete data gives PreservedLocal_UnknownTitle; 0 and
        /// complete gives PreservedLocal_ResolvedTitle; 4 remaining gives PreservedLocal_Title.
        /// </summary>
        internal static string TitleKeyFor(int remainingRows, bool anyUnknown) =>
            remainingRows <= 0
                ? anyUnknown
                    ? "PreservedLocal_UnknownTitle"
                    : "PreservedLocal_ResolvedTitle"
                : "PreservedLocal_Title";

        private void UpdateEmptyState()
        {
            bool hasRows = _rows.Count > 0;
            int remaining = RemainingCount;
            // Truncation is passed as "unknown" too, because unlisted entries mean the list cannot
            // be shown as fully reviewed.
            bool incomplete = _anyUnknown || _anyTruncated;
            bool complete = MayClaimAllReviewed(remaining, incomplete);
            EmptyState.IsVisible = complete;
            // The bulk bar and subtitle depend on listed rows only, while the title counts
            // unlisted entries as well.
            BulkBar.IsVisible = hasRows;
            SubtitleText.IsVisible = hasRows;
            // With unlisted entries left, remaining stays above 0, so the title keeps a count even
            // when no rows are listed.
            TitleText.Text = remaining == 0
                ? Loc.T(TitleKeyFor(remaining, incomplete))
                : Loc.TF("PreservedLocal_Title", remaining.ToString("N0"));
            UpdateSelectionUi();
        }

        private void RowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these two properties change what the selection bar shows.
            if (e.PropertyName is nameof(Row.IsSelected) or nameof(Row.IsActionable))
                UpdateSelectionUi();
        }

        private void UpdateSelectionUi()
        {
            // Returns early while the named controls are not available.
            if (SelectionText is null) return;
            int selected = _rows.Count(row => row.IsSelected);
            int actionable = _rows.Count(row => row.IsActionable);
            SelectionText.Text = Loc.TF("PreservedLocal_Selected", selected.ToString("N0"));
            // Every bulk control is disabled during a batch, whatever the counts.
            SelectAllButton.IsEnabled = !_batchInFlight && actionable > 0;
            ClearSelectionButton.IsEnabled = !_batchInFlight && selected > 0;
            KeepSelectedButton.IsEnabled = !_batchInFlight && selected > 0;
            AcceptDeleteSelectedButton.IsEnabled = !_batchInFlight && selected > 0;
        }
    }
}
