// Trial placeholder (mw branch only): delete when the real ContactBatchReceiveCoordinator is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ContactBatchReceiveCoordinator { }
