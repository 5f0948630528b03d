/*
 * Pairs the state of a share-link refresh with the links it returned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed record ShareLinkRefreshResult (
      TransferSourceRefreshState State,
      IReadOnlyList<ShareLinkSummary> Links)
    {
      /// <summary>
      /// A single shared Superseded instance with an empty link array, so a superseded result
      /// allocates nothing new and callers can still enumerate Links.
      /// </summary>
      public static ShareLinkRefreshResult Superseded { get; } = new(
        TransferSourceRefreshState.Superseded,
        Array.Empty<ShareLinkSummary>());
    }

  }
}
