// Trial placeholder (mw branch only): delete when the real ReceivedAckReplay is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ReceivedAckReplay { }
