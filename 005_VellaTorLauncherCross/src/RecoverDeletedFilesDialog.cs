using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Browses the local trash the sync agent keeps for one folder (<c>.vellator/trash</c>: the copy
/// of every file it removed or replaced, indexed in <c>index.db</c>) and puts a chosen file back
/// at its place in the folder. A file is never restored over one that exists there now.
/// </summary>
internal sealed class RecoverDeletedFilesDialog : Window
{
    private readonly string _folderRoot;
    private readonly ListBox _items = new() { MinHeight = 220, MaxHeight = 380 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly Button _restore = new() { IsEnabled = false };

    public RecoverDeletedFilesDialog(string folderLabel, string folderRoot)
    {
        _folderRoot = Path.GetFullPath(folderRoot);
        Title = Loc.T("Dash_RecoverDeletedFiles") + " · " + folderLabel;
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _restore.Content = "Restore";
        _restore.Click += (_, _) => RestoreSelected();
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        _items.SelectionChanged += (_, _) => _restore.IsEnabled = _items.SelectedItem is ListBoxItem { Tag: TrashEntry };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _restore, close },
        };
        Content = new StackPanel
        {
            Margin = new Thickness(16, 14),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = folderLabel, FontWeight = FontWeight.SemiBold },
                _items,
                _status,
                buttons,
            },
        };
        LoadEntries();
    }

    /// <summary>One trashed file: where it lived in the folder and where its copy is kept.</summary>
    private sealed record TrashEntry(string RelativePath, string StoredPath, long SizeBytes, DateTimeOffset TrashedAtUtc);

    private void LoadEntries()
    {
        _items.Items.Clear();
        foreach (var entry in ReadEntries())
        {
            _items.Items.Add(new ListBoxItem
            {
                Tag = entry,
                Content = $"{entry.RelativePath}  ·  {LauncherHelpers.FormatSize(entry.SizeBytes)}  ·  {entry.TrashedAtUtc.ToLocalTime():g}",
            });
        }
        _status.Text = _items.Items.Count == 0 ? "No deleted files are kept for this folder." : string.Empty;
    }

    /// <summary>The newest copy of each path first; copies whose bytes are gone are left out.</summary>
    private IReadOnlyList<TrashEntry> ReadEntries()
    {
        var index = Path.Combine(_folderRoot, ".vellator", "trash", "index.db");
        if (!File.Exists(index))
            return Array.Empty<TrashEntry>();
        var entries = new List<TrashEntry>();
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = index,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT relative_path, stored_path, size_bytes, trashed_at_utc FROM trash_items ORDER BY trashed_at_utc DESC";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var stored = reader.GetString(1);
                if (!File.Exists(stored))
                    continue;
                entries.Add(new TrashEntry(
                    reader.GetString(0),
                    stored,
                    reader.GetInt64(2),
                    DateTimeOffset.TryParse(reader.GetString(3), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.MinValue));
            }
        }
        catch (SqliteException)
        {
            _status.Text = "The folder's trash could not be read.";
        }
        return entries;
    }

    private void RestoreSelected()
    {
        if (_items.SelectedItem is not ListBoxItem { Tag: TrashEntry entry })
            return;
        var target = Path.GetFullPath(Path.Combine(_folderRoot, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trash index names a path inside the folder; anything resolving outside it is refused.
        if (!target.StartsWith(_folderRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            _status.Text = "This entry does not belong to the folder.";
            return;
        }
        if (File.Exists(target))
        {
            _status.Text = $"{entry.RelativePath} exists again; it was left as it is.";
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(entry.StoredPath, target, overwrite: false);
            _status.Text = $"{entry.RelativePath} was restored.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = $"{entry.RelativePath} could not be restored: {ex.Message}";
        }
    }
}
