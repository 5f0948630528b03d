using System.Net;
using System.Text.Json;
using VellaTor.Core.Localization;

namespace VellaTor.Core.Transfers;

/// <summary>A relay refusal a sender can understand, recognised from its code or status.</summary>
public sealed record TransferRefusal(TransferRefusalKind Kind, string Code)
{
    /// <summary>
    /// Whether sending again later can succeed without the user changing anything. A daily limit
    /// or an oversized file cannot.
    /// </summary>
    public bool CanRetry => Kind is TransferRefusalKind.RelayQuota or TransferRefusalKind.RelayStoragePressure
        or TransferRefusalKind.RateLimited;

    /// <summary>The localized status line for this refusal.</summary>
    public string StatusText() => Loc.T("TransferRefusal_" + Kind);

    /// <summary>The launcher's name for <see cref="StatusText"/>: the line that states the cause.</summary>
    public string CauseText() => StatusText();

    /// <summary>
    /// A refusal of a known kind is a plan, capacity or policy state the user can meet in normal
    /// use, not an incidental failure.
    /// </summary>
    public bool IsExpectedUserState => Enum.IsDefined(Kind);

    /// <summary>The refusal a relay error code names, or null for any other code.</summary>
    public static TransferRefusal? FromCode(string? code) => code switch
    {
        "transfer_daily_limit_reached" => new(TransferRefusalKind.DailyLimit, code),
        "relay_quota_exceeded" or "global_staged_cap_exceeded" or "quota_exceeded" => new(TransferRefusalKind.RelayQuota, code),
        "relay_storage_pressure" => new(TransferRefusalKind.RelayStoragePressure, code),
        "upload_limit_exceeded" or "payload_too_large" => new(TransferRefusalKind.TooLarge, code),
        "rate_limited" => new(TransferRefusalKind.RateLimited, code),
        _ => null,
    };

    /// <summary>The refusal for a code, or else the one the status alone implies (413, 429, 507).</summary>
    public static TransferRefusal? FromStatus(HttpStatusCode status, string? code) =>
        FromCode(code) ?? status switch
        {
            HttpStatusCode.RequestEntityTooLarge => new(TransferRefusalKind.TooLarge, "payload_too_large"),
            HttpStatusCode.TooManyRequests => new(TransferRefusalKind.RateLimited, "rate_limited"),
            HttpStatusCode.InsufficientStorage => new(TransferRefusalKind.RelayStoragePressure, "relay_storage_pressure"),
            _ => null,
        };

    /// <summary>
    /// The backpressure code in a relay middleware answer: a body marked
    /// <c>"status":"backpressure"</c>, or whose reason, code or error names a relay quota or
    /// storage-pressure refusal. Null when the answer is not such a refusal.
    /// </summary>
    public static string? MiddlewareQuotaCode(HttpStatusCode status, JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object)
            return status == HttpStatusCode.InsufficientStorage ? "relay_storage_pressure" : null;
        foreach (var field in new[] { "reason", "code", "error" })
        {
            if (body.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String &&
                value.GetString() is "relay_quota_exceeded" or "global_staged_cap_exceeded" or "relay_storage_pressure")
                return value.GetString();
        }
        if (body.TryGetProperty("status", out var state) && state.ValueKind == JsonValueKind.String &&
            state.GetString() == "backpressure")
            return "relay_quota_exceeded";
        return status == HttpStatusCode.InsufficientStorage ? "relay_storage_pressure" : null;
    }
}
