/*
 * Gives keyboard focus to the drawer's first visible, enabled combo box, falling back to its close
 * button when none qualifies.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderAccessDrawer : UserControl
{
    private void FocusFirstInteractiveControl()
    {
        // A hidden drawer leaves focus where it is.
        if (!IsVisible)
            return;

        IInputElement? focusTarget =
            this.GetVisualDescendants()
                .OfType<ComboBox>()
                .FirstOrDefault(control => control.IsEffectivelyVisible && control.IsEffectivelyEnabled);

        (focusTarget ?? CloseButton).Focus();
    }
}
