/*
 * Declares data shapes and a small policy: a JSON error body, the values handed over when settings
 * are saved (remote access off, error reporting and start-at-login on unless given), and two rules
 * on folder scope during private setup and add mode.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Web;
using Avalonia;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Sentry;
using Microsoft.Data.Sqlite;
using QRCoder;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// All three properties may be null, so a body missing any of these keys still deserializes.
/// </summary>
internal sealed record ServerErrorEnvelope(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("reasonCode")] string? ReasonCode = null,
    [property: JsonPropertyName("error")] string? Error = null);

public sealed record SettingsSavedEventArgs(
    string? ServerUrl, string? Token, string? PollSeconds, string? ExcludePatterns, string? DeviceName,
    string? BrowseRoots, string? ReceivedFolder, bool RemoteAccessEnabled = false,
    bool ErrorReportingEnabled = true, bool StartAtLoginEnabled = true);

internal static class NewFolderScopePolicy
{
    /// <summary>
    /// Compares ignoring case, so "A1" and "a1" give false, while a null source id always counts as
    /// different and gives true.
    /// </summary>
    public static bool ShouldDisableDuringPrivateSetup(string deviceId, string? sourceDeviceId)
        => !string.Equals(deviceId, sourceDeviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blocks toggling only when add mode is on and the item is the source; the other three flag
    /// combinations allow it.
    /// </summary>
    public static bool CanToggle(bool addMode, bool isSource)
        => !addMode || !isSource;
}
