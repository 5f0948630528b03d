/*
 * Holds what a folder-wide confirmation needs: the folder id, its name, whether the action is a
 * reset, and a FolderDeletionImpact value.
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
    private sealed record PendingFolderWideConfirmation (
      string FolderId, string Name, bool IsReset, VellaTor.Launcher.Cross.Services.FolderDeletionImpact DeletionImpact);

  }
}
