namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardPresentationPhase
{
    Decision,
    Applying,
    Recovery,
    Acknowledgement,
    History,
    Unavailable,
}
