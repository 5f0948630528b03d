/*
 * Moves keyboard focus to a folder's overflow toggle button, but only for the latest focus request
 * and while the control is visible.
 */
#nullable enable

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private void FocusFolderOverflowButton(long request, string folderId)
    {
        // A request number that no longer matches the stored one is outdated, so it is dropped.
        if (request != _folderFocusRequest || !IsEffectivelyVisible)
        {
            return;
        }

        // If no button is found, both calls below are skipped.
        ToggleButton? button = FindFolderOverflowButton(folderId);
        button?.BringIntoView();
        button?.Focus(NavigationMethod.Tab, KeyModifiers.None);
    }
}
