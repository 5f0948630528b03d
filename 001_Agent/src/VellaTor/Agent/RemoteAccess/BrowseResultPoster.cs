using System.Net.Http.Json;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Posts a device's answer to a browse request (<c>POST /browse/{requestId}/result</c>) as this
/// device's bearer session; the caller reads the status and decides what to log.
/// </summary>
internal static class BrowseResultPoster
{
    public static async Task<HttpResponseMessage> PostAsync(
        HttpClient http, string serverUrl, string deviceId, string accessToken, string requestId,
        object body, CancellationToken cancellationToken)
    {
        using var request = Program.NewDeviceRequest(HttpMethod.Post,
            $"{serverUrl.TrimEnd('/')}/browse/{Uri.EscapeDataString(requestId)}/result", deviceId, accessToken);
        request.Content = JsonContent.Create(body);
        return await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
