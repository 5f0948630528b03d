/*
 * Fetches a folder's file events from the server and turns every failure into an empty list,
 * logging a short reason through the optional callback. Blank inputs return before any request is
 * sent. Responses of 404, 401 and 403 each get their own log line, other non-success codes log the
 * status number, and exceptions log their message; because the catch is general, timeouts and
 * cancellation land there too.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// HTTP client for GET /folders/{folderId}/file-events — the Activity "paper trail".
/// Always returns an empty list on any error (no throw).
/// </summary>
public static class FolderFileEventsClient
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static async Task<IReadOnlyList<FolderFileEvent>> GetAsync(
        string serverUrl,
        string token,
        string folderId,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            string.IsNullOrWhiteSpace(token) ||
            string.IsNullOrWhiteSpace(folderId))
        {
            return Array.Empty<FolderFileEvent>();
        }

        try
        {
            using var http = ClientVersionInfo.CreateGuardedClient();
            // A request that exceeds ten seconds throws and is logged like any other error.
            http.Timeout = TimeSpan.FromSeconds(10);
            http.DefaultRequestHeaders.Add("X-Api-Token", token);

            // The id is percent-escaped, so characters such as '/' or spaces stay inside one path
            // segment.
            var url = RelayEndpointResolver.ResolveApiBaseUrl(
                serverUrl.TrimEnd('/')) + $"/folders/{Uri.EscapeDataString(folderId)}/file-events";
            var response = await http.GetAsync(url, ct);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                log?.Invoke($"[fileevents] folder {folderId} not found (404) — returning empty");
                return Array.Empty<FolderFileEvent>();
            }

            if (GetExpectedAccessStatusLog(response.StatusCode) is { } accessLog)
            {
                log?.Invoke(accessLog);
                return Array.Empty<FolderFileEvent>();
            }

            if (!response.IsSuccessStatusCode)
            {
                log?.Invoke($"[fileevents] HTTP {(int)response.StatusCode} for folder {folderId}");
                return Array.Empty<FolderFileEvent>();
            }

            var body = await response.Content.ReadFromJsonAsync<FolderFileEventsResponse>(JsonOptions, ct);
            // A null body or a null Events property also yields an empty list.
            return body?.Events ?? Array.Empty<FolderFileEvent>();
        }
        catch (Exception ex)
        {
            log?.Invoke($"[fileevents] error for folder {folderId}: {ex.Message}");
            return Array.Empty<FolderFileEvent>();
        }
    }

    /// <summary>
    /// Returns a user-oriented log line for 401 and 403, and null otherwise, so GetAsync falls
    /// through to the generic status check.
    /// </summary>
    internal static string? GetExpectedAccessStatusLog(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized =>
            "[fileevents] activity will load after this device signs in again",
        HttpStatusCode.Forbidden =>
            "[fileevents] activity is unavailable because folder access changed",
        _ => null
    };
}
