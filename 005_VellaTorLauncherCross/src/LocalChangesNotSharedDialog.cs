using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Explains a folder's local changes that were not shared: why (worded for a member who may share
/// changes, or for a read-only member), where the folder is, and a button that opens it so the user
/// can review the changed files. It only shows and opens; sharing again is the folder's own action.
/// </summary>
public sealed class LocalChangesNotSharedDialog : Window
{
    private readonly TextBlock _openStatus = new() { Opacity = 0.75, IsVisible = false, TextWrapping = TextWrapping.Wrap };

    public LocalChangesNotSharedDialog(string localPath, string folderLabel, bool canShare)
    {
        var path = (localPath ?? string.Empty).Trim();
        var label = string.IsNullOrWhiteSpace(folderLabel) ? Loc.T("Main_MyFolderDefault") : folderLabel.Trim();
        Title = Loc.T("FolderDiagnosis_Headline_LocalChanges") + " - " + label;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var open = new Button { Content = Loc.T("FolderDiagnosis_Action_OpenFolder"), IsEnabled = path.Length > 0 };
        open.Click += (_, _) =>
        {
            // A failed open is said in the dialog; the folder itself is left as it is.
            var opened = FolderOpener.TryOpen(path);
            _openStatus.Text = opened ? string.Empty : Loc.T("Folders_OpenFolderFailed");
            _openStatus.IsVisible = !opened;
        };
        var close = new Button { Content = Loc.T("Main_Close"), IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close();

        var pathText = new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        ToolTip.SetTip(pathText, path);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = label, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = Loc.T(canShare ? "FolderDiagnosis_Why_LocalChangesNotShared" : "FolderDiagnosis_Why_LocalChangesNotShared_Reader"),
                    TextWrapping = TextWrapping.Wrap
                },
                pathText,
                _openStatus,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { open, close }
                }
            }
        };
    }
}
