// Trial placeholder (mw branch only): delete when the real TransferQueue is written.
namespace VellaTor.Launcher.Cross;

internal sealed class TransferQueue { }
