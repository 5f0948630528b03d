// Trial placeholder (mw branch only): delete when the real IdleAutoConfirmPackage is written.
namespace VellaTor.Launcher.Cross;

internal sealed class IdleAutoConfirmPackage { }
