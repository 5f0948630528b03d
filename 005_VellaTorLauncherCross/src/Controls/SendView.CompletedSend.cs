namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>
    /// Empties the composer after a collection was delivered: the staged files and the note go,
    /// the chosen destination stays, and no draft edit is recorded (nothing the person typed is
    /// being changed, the send consumed it).
    /// </summary>
    internal void ClearFilesAndNote()
    {
        _selectedFilePath = null;
        ClearComposerDraft();
        RepaintSelection();
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        ClearPickedFileError();
        UpdateUi();
    }
}
