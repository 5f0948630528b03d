/*
 * Defines an immutable record that ties an owner, device and server to a generation number, a
 * participant id and the time it was loaded.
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

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    private sealed record AccountParticipantBinding (
      string? Owner, string? Device, string? Server,
      long Generation, Guid Participant, DateTimeOffset LoadedAt);

  }
}
