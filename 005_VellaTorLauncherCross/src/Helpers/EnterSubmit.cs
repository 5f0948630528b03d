using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Helpers
{
    /// <summary>
    /// Attaches an Enter-to-submit affordance to a TextBox, so users can press Enter from inside the field instead of having to click the adjacent
    /// Primary button. Handles commit Enter (the non-multiline case), leaves multi-line / read-only TextBoxes alone. The handler is a no-op
    /// when the target button is currently disabled or hidden so a stray Enter can't double-trigger an in-flight operation.
    /// </summary>
    internal static class EnterSubmit
    {
        public static void Bind(TextBox? box, Button? target)
        {
            if (box is null || target is null)
                return;

            // The lambda captures box and target, so the button stays reachable for as long as the
            // box's handler lives; binding the same box twice raises Click twice.
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                // Multi-line TextBox (AcceptsReturn) uses Enter for newlines — skip there.
                if (box.AcceptsReturn || box.IsReadOnly)
                    return;
                // Skip while the target is busy / disabled / not effectively visible. IsEffectivelyEnabled folds in parent ancestors so a button
                // disabled by its parent (e.g. every preset disabled while one is running) also suppresses the shortcut.
                if (!target.IsEffectivelyVisible || !target.IsEffectivelyEnabled)
                    return;

                // Marked handled before raising Click so the Enter does not carry on to parent
                // handlers as well.
                e.Handled = true;
                // Raising the routed Click runs Click handlers only; a Command bound to the button
                // is not invoked by this.
                target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
        }

        /// <summary>Convenience: bind every supplied TextBox (no-ops on any null).</summary>
        public static void BindAll(Button? target, params TextBox?[] boxes)
        {
            foreach (var box in boxes)
                Bind(box, target);
        }
    }
}
