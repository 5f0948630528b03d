// Trial placeholder (mw branch only): delete when the real CollectionStore is written.
namespace VellaTor.Launcher.Cross;

internal sealed class CollectionStore { }
