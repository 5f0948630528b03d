using Avalonia.Controls;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Localization;

/// <summary>
/// Sets <see cref="Control.FlowDirection"/> on a control according to
/// the active culture and re-applies it on every
/// <see cref="Loc.CultureChanged"/> event. Avalonia's built-in
/// FlowDirection property is per-visual, so the cleanest way to honour
/// per-control directionality is to bind it once at construction.
/// </summary>
public static class LocFlow
{
    /// <summary>
    /// Apply runs once straight away so the control is correct before any culture change arrives.
    /// </summary>
    public static void Bind(Control control)
    {
        Apply(control);
        Action handler = () => Apply(control);
        Loc.Instance.CultureChanged += handler;
        // Unsubscribing on detach stops the Loc singleton from keeping the control alive and
        // updating it. A control that is never attached to the visual tree stays subscribed.
        control.DetachedFromVisualTree += (_, _) =>
            Loc.Instance.CultureChanged -= handler;
    }

    private static void Apply(Control control)
    {
        control.FlowDirection = Loc.Instance.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }
}
