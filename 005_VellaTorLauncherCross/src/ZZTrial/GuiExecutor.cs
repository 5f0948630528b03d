// Trial placeholder (mw branch only): delete when the real GuiExecutor is written.
namespace VellaTor.Launcher.Cross;

internal sealed class GuiExecutor { }
