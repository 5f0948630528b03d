using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Lists the conflict copies sync left in the given folders (<see cref="ConflictReview"/>) so the user
/// can open each one or show it in its folder. It changes no file. Every root is checked against the
/// guard the window captured when it built the dialog: a root that no longer belongs to the same
/// account and folder binding is not listed, and a copy is opened only while its root still passes.
/// </summary>
public sealed class ConflictReviewDialog : Window
{
    private readonly IReadOnlyList<(string Label, string Root)> _folders;
    private readonly Func<string, bool> _rootIsCurrent;
    private readonly Action<string>? _openCopy;
    private readonly StackPanel _list = new() { Spacing = 10 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, IsVisible = false };

    /// <param name="folders">The folders to review: a label and the local root of each.</param>
    /// <param name="rootIsCurrent">True while a root still belongs to the account and binding it was captured for.</param>
    /// <param name="openCopy">Opens one conflict copy; null opens it with the system's application.</param>
    public ConflictReviewDialog(
        IReadOnlyList<(string Label, string Root)> folders,
        Func<string, bool> rootIsCurrent,
        Action<string>? openCopy)
    {
        _folders = folders ?? Array.Empty<(string, string)>();
        _rootIsCurrent = rootIsCurrent ?? throw new ArgumentNullException(nameof(rootIsCurrent));
        _openCopy = openCopy;

        Title = Loc.T("ConflictReview_Title");
        Width = 640;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button { Content = Loc.T("Main_Close"), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        var layout = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
        var header = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock { Text = Loc.T("ConflictReview_Title"), FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = Loc.T("ConflictReview_Intro"), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 },
            },
        };
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(_status);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(footer);
        layout.Children.Add(new ScrollViewer { Content = _list });
        Content = layout;

        Reload();
    }

    /// <summary>How many conflict copies the dialog lists.</summary>
    public int RemainingCount { get; private set; }

    /// <summary>False when no folder root still passed the guard, so there is nothing this review may show.</summary>
    public bool HasCurrentContext { get; private set; }

    private void Reload()
    {
        _list.Children.Clear();
        RemainingCount = 0;
        HasCurrentContext = false;
        foreach (var (label, root) in _folders)
        {
            if (string.IsNullOrWhiteSpace(root) || !_rootIsCurrent(root)) continue;
            HasCurrentContext = true;
            var copies = ConflictReview.Find(root);
            if (copies.Count == 0) continue;
            RemainingCount += copies.Count;
            _list.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(label) ? root : label,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
            });
            foreach (var copy in copies.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                _list.Children.Add(BuildRow(root, copy));
        }

        if (RemainingCount == 0)
            _list.Children.Add(new TextBlock { Text = Loc.T("Main_NoConflictsRemain"), Opacity = 0.75 });
    }

    private Control BuildRow(string root, string copy)
    {
        var open = new Button { Content = Loc.T("ConflictReview_Open") };
        open.Click += (_, _) => Act(root, () =>
        {
            if (_openCopy is not null) _openCopy(copy);
            else if (!FolderOpener.TryOpenFile(copy, null)) ShowStatus("Main_FileOpenFailed");
        });
        var reveal = new Button { Content = Loc.T("ConflictReview_Reveal"), Classes = { "ghost" } };
        reveal.Click += (_, _) => Act(root, () =>
        {
            if (!FolderOpener.TryRevealInFolder(copy)) ShowStatus("Main_FileOpenFailed");
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { open, reveal } };
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(new TextBlock
        {
            Text = Path.GetRelativePath(root, copy),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>Runs a row action only while its root still passes the guard; otherwise says the review no longer applies.</summary>
    private void Act(string root, Action action)
    {
        if (!_rootIsCurrent(root))
        {
            ShowStatus("Main_ReviewContextChanged");
            Reload();
            return;
        }
        _status.IsVisible = false;
        action();
    }

    private void ShowStatus(string key)
    {
        _status.Text = Loc.T(key);
        _status.IsVisible = true;
    }
}
