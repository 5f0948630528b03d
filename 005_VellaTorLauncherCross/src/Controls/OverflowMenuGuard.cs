using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Keeps at most one overflow ("more") menu open across the window: every opened menu flyout is
/// tracked, opening one closes the others, and a route change, a details action or the app losing
/// focus closes them all. UI thread only.
/// </summary>
internal static class OverflowMenuGuard
{
    private static readonly List<PopupFlyoutBase> Open = new();

    /// <summary>True while any tracked menu is open.</summary>
    public static bool AnyOpen
    {
        get
        {
            Prune();
            return Open.Count > 0;
        }
    }

    /// <summary>Records a menu that just opened and closes every other tracked one.</summary>
    public static void TrackOpened(PopupFlyoutBase flyout)
    {
        Prune();
        foreach (var other in Open.Where(other => !ReferenceEquals(other, flyout)).ToList())
            other.Hide();
        if (!Open.Contains(flyout))
        {
            Open.Add(flyout);
            flyout.Closed += OnClosed;
        }
    }

    /// <summary>
    /// A click on a menu's anchor button: other menus close; the button's own flyout (opened or
    /// closed by the button itself) is tracked while it is open.
    /// </summary>
    public static void HandleAnchorClick(Button anchor, RoutedEventArgs e)
    {
        if (anchor.Flyout is PopupFlyoutBase own && own.IsOpen)
        {
            TrackOpened(own);
            return;
        }

        CloseAll();
    }

    /// <summary>Closes every tracked menu.</summary>
    public static void CloseAll()
    {
        foreach (var flyout in Open.ToList())
        {
            if (flyout.IsOpen)
                flyout.Hide();
        }

        Prune();
    }

    /// <summary>The application lost focus: open menus would otherwise float over other apps.</summary>
    public static void ApplicationDeactivated() => CloseAll();

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is PopupFlyoutBase flyout)
        {
            flyout.Closed -= OnClosed;
            Open.Remove(flyout);
        }
    }

    private static void Prune()
    {
        foreach (var flyout in Open.Where(flyout => !flyout.IsOpen).ToList())
        {
            flyout.Closed -= OnClosed;
            Open.Remove(flyout);
        }
    }
}
