// Trial placeholder (mw branch only): delete when the real FolderAddAuthority is written.
namespace VellaTor.Launcher.Cross;

internal sealed class FolderAddAuthority { }
