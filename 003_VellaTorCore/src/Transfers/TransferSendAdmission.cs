using System.Net;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Checks, before anything is encrypted or uploaded, that the account's daily transfer allowance
/// (from the relay's <c>/me/quota</c>) still covers the items about to be sent. The relay charges
/// the allowance itself; this check only spares the user a doomed upload.
/// </summary>
public static class TransferSendAdmission
{
    public const string DailyLimitCode = "transfer_daily_limit_reached";
    private const string UnavailableCode = "transfer_admission_unavailable";
    private const string SessionRejectedCode = "transfer_admission_session_rejected";
    private const int MaxQuotaBodyBytes = 256 * 1024;

    /// <summary>The local refusal: the code the relay would answer and the daily limit.</summary>
    public sealed record Refusal(string Code, int Limit);

    /// <summary>
    /// Null when the items may be sent (unlimited plan, a replay of an already counted transfer,
    /// or enough allowance left); otherwise the refusal. Throws
    /// <see cref="ManualTransferE2eHttpException"/> when the allowance cannot be read.
    /// </summary>
    public static async Task<Refusal?> CheckAsync(ManualTransferControl control, string baseUrl, int itemCount,
        CancellationToken ct, string? clientTransferId = null)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(itemCount);
        var url = baseUrl.TrimEnd('/') + "/me/quota" +
                  (string.IsNullOrWhiteSpace(clientTransferId) ? "" : "?clientTransferId=" + Uri.EscapeDataString(clientTransferId.Trim()));
        using var response = await control(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new ManualTransferE2eHttpException(response.StatusCode, SessionRejectedCode, accountScoped: true);
        if (!response.IsSuccessStatusCode)
            throw new ManualTransferE2eHttpException(response.StatusCode, UnavailableCode);
        int limit, remaining;
        bool existing;
        try
        {
            if (response.Content.Headers.ContentLength > MaxQuotaBodyBytes)
                throw new JsonException("The quota answer is too large.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
            if (!document.RootElement.TryGetProperty("dailyTransfers", out var daily) || daily.ValueKind != JsonValueKind.Object)
                return null; // A relay without daily allowances admits every send.
            limit = daily.GetProperty("limit").GetInt32();
            remaining = daily.GetProperty("remaining").GetInt32();
            existing = daily.TryGetProperty("existingTransfer", out var replay) && replay.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new ManualTransferE2eHttpException(HttpStatusCode.BadGateway, UnavailableCode, inner: ex);
        }
        if (limit == -1 || existing || remaining >= itemCount) return null;
        return new Refusal(DailyLimitCode, limit);
    }

    /// <summary>The admission failure an exception stands for, or null when it is not one.</summary>
    public static TransferAdmissionFailure? FailureOf(Exception? error) => error switch
    {
        ManualTransferE2eHttpException { Code: UnavailableCode } => TransferAdmissionFailure.AllowanceUnavailable,
        ManualTransferE2eHttpException { Code: SessionRejectedCode } => TransferAdmissionFailure.SessionRejected,
        _ => null,
    };
}
