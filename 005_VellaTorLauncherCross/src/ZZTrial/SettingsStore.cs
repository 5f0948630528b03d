// Trial placeholder (mw branch only): delete when the real SettingsStore is written.
namespace VellaTor.Launcher.Cross;

internal sealed class SettingsStore { }
