/*
 * Handles clicks from dashboard rows: two handlers forward the click to view events, and the
 * folder-open handler finds the clicked row's folder through data contexts. A failed open is
 * logged to telemetry and raised as FolderOpenFailed; only a successful open marks the event
 * handled.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SyncDashboardView : UserControl
{
    private void SaveIncomingFileClicked(object? sender, RoutedEventArgs e)
    {
        IncomingSaveClicked?.Invoke(sender, e);
    }

    private void ShowFolderDetailsClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        FolderDetailsClicked?.Invoke(sender, e);
    }

    private void OpenFolderFromContext(object? source, RoutedEventArgs e)
    {
        var folder = FindFolderContext(source);
        // A source outside any folder row does nothing and leaves the event unhandled.
        if (folder is null) return;

        if (FolderOpener.TryOpen(folder.LocalPath))
        {
            e.Handled = true;
            return;
        }

        Telemetry.CaptureNotice(
            "Could not open folder from the dashboard: " + folder.LocalPath,
            "folder-open-ui",
            new[] { "folder-open-failed-dashboard" });
        FolderOpenFailed?.Invoke(this, folder.LocalPath);
    }

    private static FolderViewModel? FindFolderContext(object? source)
    {
        if (source is not Visual visual)
            return null;

        // GetVisualAncestors excludes the visual itself, so its own data context is checked here
        // first.
        if (visual is Control control && control.DataContext is FolderViewModel direct)
            return direct;

        // The nearest ancestor carrying a folder wins.
        return visual.GetVisualAncestors()
            .OfType<Control>()
            .Select(c => c.DataContext)
            .OfType<FolderViewModel>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Yields the source itself if it is a button, else its nearest button ancestor, or null for
    /// non-visual sources.
    /// </summary>
    private static Button? FindAncestorButton(object? source)
    {
        if (source is Button button)
            return button;

        return source is Visual visual
            ? visual.GetVisualAncestors().OfType<Button>().FirstOrDefault()
            : null;
    }
}
