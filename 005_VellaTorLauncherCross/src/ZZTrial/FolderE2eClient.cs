// Trial placeholder (mw branch only): delete when the real FolderE2eClient is written.
namespace VellaTor.Launcher.Cross;

internal sealed class FolderE2eClient { }
