/*
 * Holds the shared state of one anonymous mint request: its task, a completion signal, whether a
 * caller joined it, and the outcome, HTTP status, retry delay and error code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed class AnonymousMintFlight
    {
      public Task<EmailVerifyOutcome>? Task;
      /// <summary>
      /// Code awaiting Settled resumes asynchronously instead of running inline on the thread that
      /// completes it.
      /// </summary>
      public readonly TaskCompletionSource Settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
      public bool Joined;
      public EmailAuthOutcome Outcome;
      public int? HttpStatus;
      public TimeSpan? RetryAfter;
      public string? ErrorCode;
    }

  }
}
