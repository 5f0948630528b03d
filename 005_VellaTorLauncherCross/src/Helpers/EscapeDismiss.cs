using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Wires Escape on a Window to the supplied dismiss-button's Click handler so modal dialogs can be closed without reaching for the mouse.
/// Mirrors <see cref="EnterSubmit"/>.
/// </summary>
internal static class EscapeDismiss
{
    public static void Bind(Window? window, Button? dismiss)
    {
        // A null window or button leaves Escape unbound, with no error.
        if (window is null || dismiss is null)
            return;

        // Use the bubbling KeyDown so Escape from whichever child currently holds focus reaches the window.
        window.AddHandler(InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key != Key.Escape)
                    return;
                // Skip if the dismiss button itself is hidden/disabled — Escape is a no-op in that phase.
                if (!dismiss.IsEffectivelyVisible || !dismiss.IsEffectivelyEnabled)
                    return;

                // Handled first so no outer handler also reacts to the same Escape.
                e.Handled = true;
                dismiss.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            },
            RoutingStrategies.Bubble,
            handledEventsToo: false);
    }
}
