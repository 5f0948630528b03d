/*
 * Connect-server dialog: the constructor builds an empty command list, a hidden allowance note and
 * a footer holding a shared copy-status line and a Close button, so nothing shows until Configure
 * is called. Configure rebuilds the list from the strings it is given. Each non-blank command
 * becomes a labelled read-only box with a copy button, and every copy button reports its outcome
 * in the one status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Shows how to connect a server agent to this account: the Linux and Windows install commands and
/// the manual enroll command the main window minted, each with a copy button, and the device
/// allowance note. It only shows and copies; the invite behind the commands is the window's.
/// </summary>
public sealed class ConnectServerDialog : Window
{
    /// <summary>
    /// One labelled panel per non-blank command; Configure clears it, so calling Configure again
    /// replaces the rows instead of adding to them.
    /// </summary>
    private readonly StackPanel _commands = new() { Spacing = 12 };
    private readonly TextBlock _quotaNote = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, IsVisible = false };
    /// <summary>
    /// Shared by every row's copy button, so it shows only the latest copy's outcome.
    /// </summary>
    private readonly TextBlock _copyStatus = new() { Opacity = 0.75, IsVisible = false };

    public ConnectServerDialog()
    {
        Title = Loc.T("ConnectServer_Title");
        Width = 620;
        // Width stays 620 while height follows the content, so the window grows or shrinks with
        // the number of command rows and whether the note shows.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button { Content = Loc.T("Main_Close"), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        var footer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(_copyStatus);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = Loc.T("ConnectServer_Title"), FontSize = 18, FontWeight = FontWeight.SemiBold },
                _commands,
                _quotaNote,
                footer,
            },
        };
    }

    /// <summary>Shows the three commands and the allowance note; a blank command shows no row.</summary>
    public void Configure(string linuxInstall, string windowsInstall, string manualEnroll, string? quotaNote)
    {
        _commands.Children.Clear();
        AddCommand("ConnectServer_Linux", linuxInstall);
        AddCommand("ConnectServer_Windows", windowsInstall);
        AddCommand("ConnectServer_Manual", manualEnroll);
        _quotaNote.Text = quotaNote ?? string.Empty;
        _quotaNote.IsVisible = !string.IsNullOrWhiteSpace(quotaNote);
        // Hides a copy result left over from a previous set of commands.
        _copyStatus.IsVisible = false;
    }

    private void AddCommand(string labelKey, string? command)
    {
        // A blank command adds neither the box nor its label.
        if (string.IsNullOrWhiteSpace(command)) return;
        var text = new TextBox
        {
            Text = command,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace"),
        };
        // Top alignment keeps the button level with the first line when a long command wraps.
        var copy = new Button { Content = Loc.T("Main_Copy"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        copy.Click += async (_, _) =>
        {
            // With no clipboard on the window, copied is false without any copy attempt and the
            // failure text shows; the copy uses the captured command string.
            var copied = Clipboard is { } clipboard && await ClipboardCopy.TrySetTextAsync(clipboard, command);
            _copyStatus.Text = Loc.T(copied ? "Main_Copied" : "Main_CopyFailed");
            _copyStatus.IsVisible = true;
        };
        // Copy is docked right and added first, so the command box, added last, fills the
        // remaining width.
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        row.Children.Add(text);
        _commands.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Text = Loc.T(labelKey), FontWeight = FontWeight.SemiBold }, row },
        });
    }
}
