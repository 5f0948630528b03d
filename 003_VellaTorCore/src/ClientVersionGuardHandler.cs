using System.Net;
using System.Text.Json;

namespace VellaTor.Core;

/// <summary>
/// Stamps every request with this build's identity and latches <see cref="ClientBlockState"/>
/// when the relay answers 426 Upgrade Required with the client_too_old reason. The response is
/// passed on unchanged.
/// </summary>
public sealed class ClientVersionGuardHandler : DelegatingHandler
{
    private const int MaxBlockBodyBytes = 16 * 1024;

    private readonly ClientBlockState _state;

    public ClientVersionGuardHandler(HttpMessageHandler inner)
        : this(inner, ClientBlockState.Instance)
    {
    }

    public ClientVersionGuardHandler(HttpMessageHandler inner, ClientBlockState state)
        : base(inner)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ClientVersionInfo.Stamp(request);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            await LatchAsync(response, cancellationToken).ConfigureAwait(false);
        return response;
    }

    private async Task LatchAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string? minVersion = null, downloadUrl = null, message = null;
        var tooOld = false;
        try
        {
            await response.Content.LoadIntoBufferAsync(MaxBlockBodyBytes, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                tooOld = Text(root, "reason") == "client_too_old" || Text(root, "error") == "client_too_old";
                minVersion = Text(root, "minimumClientVersion");
                downloadUrl = Text(root, "downloadUrl");
                message = Text(root, "message");
            }
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
            // An unreadable 426 body still means this build is refused.
            tooOld = true;
        }
        if (tooOld) _state.MarkBlocked(minVersion, downloadUrl, message);
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
