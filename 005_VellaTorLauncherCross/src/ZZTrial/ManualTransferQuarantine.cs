// Trial placeholder (mw branch only): delete when the real ManualTransferQuarantine is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ManualTransferQuarantine { }
