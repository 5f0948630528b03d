// Trial placeholder (mw branch only): delete when the real AccountSecuritySnapshot is written.
namespace VellaTor.Launcher.Cross;

internal sealed class AccountSecuritySnapshot { }
