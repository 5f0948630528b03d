/*
 * Defines a record for starting a folder with its local path and display name, and whether it
 * starts paused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed record StartFreshFolder (string LocalPath, string DisplayName, bool Paused);

  }
}
