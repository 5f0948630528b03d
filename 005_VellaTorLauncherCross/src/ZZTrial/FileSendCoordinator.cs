// Trial placeholder (mw branch only): delete when the real FileSendCoordinator is written.
namespace VellaTor.Launcher.Cross;

internal sealed class FileSendCoordinator { }
