/*
 * Defines a record for a toast given by localization keys and optional format arguments, with a
 * failure flag and its own dismissal token source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed record LocalizedActionToast (
      string TitleKey, string BodyKey, object?[]? Args, bool Failure,
      System.Threading.CancellationTokenSource Dismissal);

  }
}
