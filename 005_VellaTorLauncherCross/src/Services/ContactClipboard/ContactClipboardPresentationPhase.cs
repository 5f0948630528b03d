namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardPresentationPhase
{
    Decision,
    /// <summary>The MainWindow pieces' name for <see cref="Decision"/>: the offer waits for the user.</summary>
    Pending = Decision,
    Applying,
    Recovery,
    Acknowledgement,
    History,
    Unavailable,
}
