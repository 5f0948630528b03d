// Trial placeholder (mw branch only): delete when the real FileTabController is written.
namespace VellaTor.Launcher.Cross;

internal sealed class FileTabController { }
