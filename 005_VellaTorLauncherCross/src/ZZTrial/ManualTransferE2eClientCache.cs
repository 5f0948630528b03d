// Trial placeholder (mw branch only): delete when the real ManualTransferE2eClientCache is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ManualTransferE2eClientCache { }
