/*
 * Records a previous account's folder mask as an optional set of folder ids, where null differs
 * from an empty set, plus a list of live paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed record PreviousAccountFolderMask (
      System.Collections.Generic.IReadOnlySet<string>? FolderIds,
      System.Collections.Generic.IReadOnlyList<string> LivePaths);

  }
}
