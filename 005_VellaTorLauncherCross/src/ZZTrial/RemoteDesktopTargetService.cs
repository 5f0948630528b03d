// Trial placeholder (mw branch only): delete when the real RemoteDesktopTargetService is written.
namespace VellaTor.Launcher.Cross;

internal sealed class RemoteDesktopTargetService { }
