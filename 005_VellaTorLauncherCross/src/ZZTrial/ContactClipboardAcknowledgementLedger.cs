// Trial placeholder (mw branch only): delete when the real ContactClipboardAcknowledgementLedger is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ContactClipboardAcknowledgementLedger { }
