// Trial placeholder (mw branch only): delete when the real AccountSessionStore is written.
namespace VellaTor.Launcher.Cross;

internal sealed class AccountSessionStore { }
