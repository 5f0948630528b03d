using Avalonia;
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow : Window
  {
  }
}
