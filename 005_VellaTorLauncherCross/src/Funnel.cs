using System.Globalization;
using System.Net.Http.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The launcher's steps in the first-party sign-up funnel (first run, e-mail verified, first folder
/// ready, ...), posted to the configured relay's <c>/funnel</c> as <c>src=app</c> events. Sending is
/// best-effort and fire-and-forget: nothing is sent before <see cref="Configure"/> names a relay, and
/// a failed post is dropped. The relay keeps only the event names it allows.
/// </summary>
internal static class Funnel
{
    private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(10);
    private static readonly object Gate = new();
    private static string? _serverUrl;
    private static string? _deviceId;

    /// <summary>The relay the events go to and this device's id; a blank or non-absolute URL turns sending off.</summary>
    public static void Configure(string? serverUrl, string? deviceId)
    {
        var url = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        lock (Gate)
        {
            _serverUrl = Uri.TryCreate(url, UriKind.Absolute, out _) ? url : null;
            _deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        }
    }

    /// <summary>Posts one event with an optional state (e.g. "kind=auto").</summary>
    public static void Event(string name, string? state = null)
    {
        string? serverUrl;
        string? deviceId;
        lock (Gate)
        {
            serverUrl = _serverUrl;
            deviceId = _deviceId;
        }

        if (serverUrl is null || string.IsNullOrWhiteSpace(name))
            return;

        var body = new
        {
            @event = name,
            os = Os(),
            src = "app",
            state,
            deviceId,
            locale = CultureInfo.CurrentUICulture.Name,
        };
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = ClientVersionInfo.CreateStrictPooledRelayClient();
                client.Timeout = PostTimeout;
                using var response = await client.PostAsJsonAsync(
                    VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/funnel",
                    body).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FUNNEL", name + " not sent: " + ex.GetType().Name);
            }
        });
    }

    private static string Os()
        => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
}
