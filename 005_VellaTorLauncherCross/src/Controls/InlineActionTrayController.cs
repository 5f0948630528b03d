using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Keeps at most one row's inline action tray open in a list: opening a row's "…" toggle shows its
/// tray and closes the one open before; a press outside the open tray and its toggle closes it.
/// </summary>
internal sealed class InlineActionTrayController
{
    private ToggleButton? _toggle;
    private Control? _panel;

    /// <summary>True while a tray is open.</summary>
    public bool IsOpen => _toggle is not null;

    /// <summary>The toggle was checked: shows <paramref name="panel"/> (when the row has one) and closes any other tray.</summary>
    public void Open(ToggleButton toggle, Control? panel)
    {
        if (!ReferenceEquals(_toggle, toggle))
            Close(uncheck: true);
        _toggle = toggle;
        _panel = panel;
        if (panel is not null)
            panel.IsVisible = true;
    }

    /// <summary>The toggle was unchecked by the user: hides its tray.</summary>
    public void Closed(ToggleButton toggle)
    {
        if (!ReferenceEquals(_toggle, toggle))
            return;
        Close(uncheck: false);
    }

    /// <summary>Closes the open tray; <paramref name="uncheck"/> also unchecks its toggle. False when none was open.</summary>
    public bool Close(bool uncheck)
    {
        var toggle = _toggle;
        if (toggle is null)
            return false;
        var panel = _panel;
        _toggle = null;
        _panel = null;
        if (panel is not null)
            panel.IsVisible = false;
        if (uncheck && toggle.IsChecked == true)
            toggle.IsChecked = false;
        return true;
    }

    /// <summary>Closes the tray when a press lands outside it and its toggle. True when it closed.</summary>
    public bool CloseOnPointerPressed(object? source)
    {
        if (_toggle is null)
            return false;
        if (source is Visual visual && (IsWithin(visual, _toggle) || (_panel is not null && IsWithin(visual, _panel))))
            return false;
        return Close(uncheck: true);
    }

    private static bool IsWithin(Visual visual, Visual container)
        => ReferenceEquals(visual, container) || visual.GetVisualAncestors().Any(a => ReferenceEquals(a, container));
}
