using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The window's hold on the send view's File tab beyond the draft itself: the review line the
/// window composes for the staged files and the file-format hint it shows under the composer.
/// </summary>
internal sealed class FileTabController
{
    private readonly ManualSendView _view;

    public FileTabController(ManualSendView view)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
    }

    /// <summary>
    /// A collection was sent: the File tab's review line and format hint described files that are
    /// gone now, so both are emptied and hidden until the window composes them again.
    /// </summary>
    public void Clear()
    {
        _view.SetSendSummaryText(string.Empty);
        if (_view.FindControl<TextBlock>("SendHintText") is { } hint)
        {
            hint.Text = string.Empty;
            hint.Classes.Set("image", false);
            hint.IsVisible = false;
        }
    }
}
