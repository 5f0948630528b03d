using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross;

public partial class DuplicateFolderDialog : Window
{
    public enum ResultAction { Cancel, Connect, CreateNew }

    /// <summary>
    /// Defaults to Cancel, so closing the window by any other route reports Cancel with no folder
    /// selected and nothing to delete.
    /// </summary>
    public ResultAction Action { get; private set; } = ResultAction.Cancel;
    public string? SelectedFolderId { get; private set; }
    public IReadOnlyList<string> FolderIdsToDelete { get; private set; } = [];
    private string _folderName = string.Empty;
    private IReadOnlyList<SameNamedFolder> _candidates = [];
    private IReadOnlyDictionary<string, string>? _candidateLabels;

    public DuplicateFolderDialog()
    {
        InitializeComponent();
        // Relocalize while open; unsubscribe once the window is closed.
        Opened += (_, _) => Loc.Instance.CultureChanged += Relocalize;
        Closed += (_, _) => Loc.Instance.CultureChanged -= Relocalize;
    }

    /// <param name="candidateLabels">
    /// Optional distinguishing labels keyed by folder id. When a candidate's id is in the map
    /// the row shows that label instead of <paramref name="folderName"/>; absent ids fall back
    /// to "Name (n)" or the folder name.
    /// </param>
    public DuplicateFolderDialog(string folderName, IReadOnlyList<SameNamedFolder> candidates,
        IReadOnlyDictionary<string, string>? candidateLabels = null) : this()
    {
        // Bring the dialog to the front when it opens, so it is not left behind its owner.
        Opened += (_, _) => Activate();
        // Candidates are ordered once, so the "(n)" ordinals and row positions stay stable across
        // every re-render.
        _candidates = DuplicateFolderResolution.Ordered(candidates);
        _candidateLabels = candidateLabels;
        _folderName = folderName;

        // Initial paint; RenderCopy runs again on each CultureChanged.
        RenderCopy();

        var emptyCount = DuplicateFolderResolution.EmptyStrayCount(_candidates);
        // The checkbox starts checked whenever any empty stray exists, so removal is opt-out; with
        // none it is disabled and its state has no effect.
        DeleteEmptiesCheck.IsChecked = emptyCount > 0;
        DeleteEmptiesCheck.IsEnabled = emptyCount > 0;

        CancelButton.Click += (_, _) =>
        {
            Action = ResultAction.Cancel;
            Close();
        };
        // Esc dismisses the dialog like Cancel.
        VellaTor.Launcher.Cross.Helpers.EscapeDismiss.Bind(this, CancelButton);

        CreateNewButton.Click += (_, _) =>
        {
            Action = ResultAction.CreateNew;
            // No folder is kept as the connected one here, so every empty stray may be listed for
            // deletion when the box is ticked.
            FolderIdsToDelete = DuplicateFolderResolution.FoldersToDelete(
                _candidates,
                DeleteEmptiesCheck.IsChecked == true,
                selectedFolderId: null);
            Close();
        };

        ConnectButton.Click += (_, _) =>
        {
            // With no selected row, Connect does nothing and the dialog stays open; Action remains
            // at its prior value.
            if (CandidateList.SelectedItem is not Row row) return;
            Action = ResultAction.Connect;
            SelectedFolderId = row.FolderId;
            FolderIdsToDelete = DuplicateFolderResolution.FoldersToDelete(
                _candidates,
                DeleteEmptiesCheck.IsChecked == true,
                row.FolderId);
            Close();
        };

    }

    /// <summary>One localized candidate row — used by both the first paint and every
    /// CultureChanged refresh.</summary>
    public sealed class Row
    {
        public string FolderId { get; init; } = string.Empty;
        public string Headline { get; init; } = string.Empty;
        public string Sub { get; init; } = string.Empty;
    }

    /// <summary>Re-renders every localized surface under the current catalog,
    /// posted to the UI thread.</summary>
    private void Relocalize() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // CultureChanged can fire after the window is hidden but before Closed runs; skipping
            // hidden windows avoids touching controls that are no longer shown.
            if (IsVisible) RenderCopy();
        });

    private void RenderCopy()
    {
        // Keep the current selection across re-renders.
        var selected = (CandidateList.SelectedItem as Row)?.FolderId;
        TitleText.Text = Loc.TF("DuplicateFolder_HeadingFmt", _candidates.Count, _folderName);
        SubtitleText.Text = Loc.T("DuplicateFolder_Explanation");

        var rows = new List<Row>();
        var ordinal = 1;
        foreach (var candidate in _candidates)
        {
            // A negative LiveFileCount means the count could not be read; only zero counts as
            // empty, so an unknown count never gets the empty marker.
            var fileCount = candidate.LiveFileCount >= 0
                ? Loc.TF("DuplicateFolder_FileCountFmt", candidate.LiveFileCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))
                : Loc.T("DuplicateFolder_CountUnavailable");
            var empty = candidate.LiveFileCount == 0 ? " · " + Loc.T("DuplicateFolder_Empty") : string.Empty;
            // Creation times are kept in UTC and shown in local time using the current culture's
            // short date and time pattern.
            var created = candidate.CreatedAtUtc.ToLocalTime()
                .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            var connected = candidate.ConnectedOnThisDevice ? " · " + Loc.T("DuplicateFolder_ConnectedHere") : string.Empty;
            // Use the supplied label per candidate id when present; otherwise
            // fall back to "Name (n)" or the plain folder name.
            string label;
            if (_candidateLabels != null && _candidateLabels.TryGetValue(candidate.FolderId, out var server)
                && !string.IsNullOrWhiteSpace(server))
            {
                label = server;
            }
            else if (_candidates.Count > 1)
            {
                label = $"{_folderName} ({ordinal})";
            }
            else
            {
                label = _folderName;
            }
            // The ordinal advances even for rows that use a supplied label, so a fallback "Name
            // (n)" still matches the row's position, e.g. the third row reads "Name (3)".
            ordinal++;
            // Lead every row with its own distinguishing label so same-named
            // candidates do not render as identical rows. The label is omitted
            // only when it equals the folder name and there is one candidate.
            var nameDisplay = (_candidates.Count > 1 || !string.Equals(label, _folderName, StringComparison.Ordinal))
                ? label + " · "
                : string.Empty;
            rows.Add(new Row
            {
                FolderId = candidate.FolderId,
                Headline = nameDisplay + fileCount + empty,
                Sub = Loc.TF("DuplicateFolder_CreatedFmt", created) + connected
            });
        }

        // Replacing ItemsSource clears the selection, which is why the selected id is captured
        // before the rows are rebuilt.
        CandidateList.ItemsSource = rows;
        // When the previously selected id is no longer among the rows, FindIndex yields -1 and the
        // list is left with no selection; with no prior selection the first row is chosen, so
        // Connect works without a click.
        CandidateList.SelectedIndex = selected == null
            ? (rows.Count > 0 ? 0 : -1)
            : rows.FindIndex(row => row.FolderId == selected);

        var emptyCount = DuplicateFolderResolution.EmptyStrayCount(_candidates);
        DeleteEmptiesCheck.Content = emptyCount > 0
            ? Loc.T("DuplicateFolder_RemoveEmpties")
            // An empty, unconnected candidate that still cannot be removed
            // means its emptiness could not be confirmed: report the failure.
            : _candidates.Any(c =>
                c.LiveFileCount == 0
                && !c.ConnectedOnThisDevice
                && !c.CanRemoveAsEmptyStray)
                ? Loc.T("Main_RemoveFolder_ImpactLoadFailed")
                : Loc.T("DuplicateFolder_NoEmpties");
    }
}
