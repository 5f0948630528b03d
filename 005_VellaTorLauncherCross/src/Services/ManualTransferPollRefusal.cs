using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// An encrypted-transfer refusal met while polling transfers: its code and, when the relay said so,
/// whether it concerns the whole account. <see cref="State"/> is what the polled source becomes; a
/// changed session only supersedes the poll, a missing sign-in leaves it unauthenticated.
/// </summary>
internal sealed record ManualTransferPollRefusal(string Code, bool? AccountScope = null)
{
    /// <summary>The code as a telemetry fingerprint part.</summary>
    public string Fingerprint => ManualTransferE2eRefusal.FingerprintCode(Code);

    /// <summary>"account", "device" or "unscoped", after the relay's account-scope flag.</summary>
    public string Scope => AccountScope switch
    {
        true => "account",
        false => "device",
        null => "unscoped",
    };

    public TransferSourceRefreshState State => Code switch
    {
        "manual_e2e_session_changed" => TransferSourceRefreshState.Superseded,
        "manual_e2e_sign_in_required" => TransferSourceRefreshState.Unauthenticated,
        _ => TransferSourceRefreshState.Failed,
    };

    /// <summary>The refusal an exception carries: an encrypted-transfer exception, or a relay
    /// refusal whose code is an encrypted-transfer code; null for any other failure.</summary>
    public static ManualTransferPollRefusal? FromException(Exception? exception) => exception switch
    {
        ManualTransferE2eException e2e => new(e2e.Code, e2e.AccountScope),
        ManualTransferE2eHttpException http when ManualTransferE2eRefusal.TryExtractCode(http.Code) is { } code
            => new(code, http.AccountScope),
        _ => null,
    };

    /// <summary>Reads a refusal from a relay response body; null when the body names no
    /// encrypted-transfer code.</summary>
    public static async Task<ManualTransferPollRefusal?> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        return ManualTransferE2eRefusal.TryExtractCode(body) is { } code
            ? new ManualTransferPollRefusal(code, ManualTransferE2eRefusal.TryExtractAccountScope(body))
            : null;
    }
}
