// Trial placeholder (mw branch only): delete when the real ContactClipboardOperationRegistry is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ContactClipboardOperationRegistry { }
