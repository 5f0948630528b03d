/*
 * Calls the dismiss action only when a left-button press and its release both land on the backdrop
 * element with little pointer movement between them. Each step also needs the host to be
 * effectively visible and topmost, the optional guard to allow it, and the optional draft text to
 * match the text captured when the host last became visible. A pending press is cleared on each
 * new press, on any visibility change, on detach from the visual tree and on capture loss.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Dismisses a modal overlay only from a non-draggable backdrop press/release pair.
/// </summary>
internal static class OverlayBackdropDismissal
{
    /// <summary>
    /// Connects a visibility-aware full backdrop target to an overlay-owned dismissal action.
    /// </summary>
    internal static void Attach(
        Control host,
        Control backdrop,
        Action dismiss,
        Func<bool> isTopmost,
        Func<bool>? canDismiss = null,
        TextBox? draft = null)
    {
        // Null text counts as empty, so a draft that goes from null to "" still counts as
        // unchanged.
        var originalText = draft?.Text ?? string.Empty;
        IPointer? pressedPointer = null;
        var pressedAt = new Avalonia.Point();

        bool AllowsDismissal()
        {
            return host.IsEffectivelyVisible &&
                isTopmost() &&
                (canDismiss?.Invoke() ?? true) &&
                (draft is null || string.Equals(originalText, draft.Text ?? string.Empty, StringComparison.Ordinal));
        }

        host.PropertyChanged += (_, e) =>
        {
            if (e.Property != Visual.IsVisibleProperty)
            {
                return;
            }

            pressedPointer = null;
            if (host.IsVisible)
            {
                originalText = draft?.Text ?? string.Empty;
            }
        };
        host.DetachedFromVisualTree += (_, _) => pressedPointer = null;
        host.PointerCaptureLost += (_, _) => pressedPointer = null;
        // Handled events are included so that presses consumed by child controls still clear a
        // pending backdrop press.
        host.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            pressedPointer = null;
            if (!ReferenceEquals(e.Source, backdrop) ||
                !AllowsDismissal() ||
                !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
            {
                return;
            }

            pressedPointer = e.Pointer;
            pressedAt = e.GetPosition(host);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        host.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Only the same pointer that pressed on the backdrop can complete a dismissal.
            var capturedByBackdrop = ReferenceEquals(pressedPointer, e.Pointer);
            pressedPointer = null;

            var releasedAt = e.GetPosition(host);
            // Up to 4 pixels of movement per axis is allowed: a press at (100,100) released at
            // (104,103) dismisses, but a release at (105,100) counts as a drag.
            if (!capturedByBackdrop ||
                !ReferenceEquals(e.Source, backdrop) ||
                !AllowsDismissal() ||
                e.InitialPressMouseButton != MouseButton.Left ||
                Math.Abs(releasedAt.X - pressedAt.X) > 4 ||
                Math.Abs(releasedAt.Y - pressedAt.Y) > 4)
            {
                return;
            }

            e.Handled = true;
            dismiss();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
