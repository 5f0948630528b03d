// Trial placeholder (mw branch only): delete when the real LinkedDevicesJanitor is written.
namespace VellaTor.Launcher.Cross;

internal sealed class LinkedDevicesJanitor { }
