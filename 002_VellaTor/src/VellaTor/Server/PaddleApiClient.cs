using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed class PaddleApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _environment;
    private readonly string _apiKey;

    public PaddleApiClient(HttpClient httpClient, string environment, string apiKey)
    {
        _httpClient = httpClient;
        _environment = environment;
        _apiKey = apiKey;
    }

    // Only a refusal of the change itself, surfaced as InvalidOperationException, confirms
    // that the customer is still on their original plan; any other failure may mean Paddle
    // accepted the change, so only this kind permits tearing down the just-created authorization.
    internal static bool IsConfirmedSubscriptionChangeRejection(Exception exception)
    {
        return exception is InvalidOperationException;
    }

    /// <summary>
    /// Tears down an authorization only if this request created it, and only if Paddle was never
    /// asked to change the subscription or refused the change. For example, created here, mutation
    /// started, then a timeout: returns false and the authorization stays.
    /// </summary>
    internal static bool ShouldCancelImmediateAuthorization(
        bool createdByCurrentRequest,
        bool providerMutationStarted,
        Exception exception)
    {
        return createdByCurrentRequest
            && (!providerMutationStarted || IsConfirmedSubscriptionChangeRejection(exception));
    }

    /// <summary>
    /// Evaluated on every access, so a key whose prefix does not match the environment throws
    /// before any request is built and never reaches the other host.
    /// </summary>
    private Uri BaseUri
    {
        get
        {
            // The environment and key-prefix check runs first either way; a client whose
            // HttpClient carries a base address (ServerOptions.PaddleApiBaseUrl, the billing
            // stand-in) sends there instead of Paddle's host.
            var paddleHost = PaddleHost;
            return _httpClient.BaseAddress ?? paddleHost;
        }
    }

    private Uri PaddleHost => _environment switch
    {
        "sandbox" when _apiKey.StartsWith("pdl_sdbx_apikey_", StringComparison.Ordinal)
            => new Uri("https://sandbox-api.paddle.com/"),
        "live" when _apiKey.StartsWith("pdl_live_apikey_", StringComparison.Ordinal)
            => new Uri("https://api.paddle.com/"),
        "sandbox" or "live" => throw new InvalidOperationException("Paddle API key does not match the configured environment."),
        _ => throw new InvalidOperationException("Paddle environment must be 'sandbox' or 'live'.")
    };

    /// <summary>
    /// Touching BaseUri forces the environment and key-prefix check without sending anything.
    /// </summary>
    internal void ValidateConfiguration() => _ = BaseUri;

    // Paddle's standard error envelope - {"error": {"code", "type", "detail"}, "meta": {"request_id"}}
    // on every HTTP 4xx/5xx. code, type and request_id are bounded enums and Paddle's own
    // request identifiers; detail is human-readable validation prose and is deliberately left
    // out of the thrown message. Empty when the body is not that envelope.
    internal static string DescribeError(byte[] responseBody)
    {
        try
        {
            // An empty or non-JSON body throws JsonException here, which yields the empty string.
            using var document = JsonDocument.Parse(responseBody);
            var parts = new List<string>();
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object)
            {
                AddStringField(parts, error, "code");
                AddStringField(parts, error, "type");
            }
            if (document.RootElement.TryGetProperty("meta", out var meta)
                && meta.ValueKind == JsonValueKind.Object)
            {
                AddStringField(parts, meta, "request_id");
            }
            // For example, code "not_found" plus a request id gives " (code=not_found,
            // request_id=...)". The leading space lets it follow "HTTP 404" directly.
            return parts.Count == 0 ? string.Empty : " (" + string.Join(", ", parts) + ")";
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    // Sorts an exception thrown while calling Paddle into the customer-facing outcomes:
    // Paddle refused the credential, Paddle did not answer in time, Paddle was unavailable,
    // Paddle's answer was unusable, or anything else. A cancellation the request's own token
    // asked for is not a timeout.
    internal static PaddlePortalFailureKind ClassifyPortalFailure(
        Exception ex,
        CancellationToken requestToken) => ex switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
                => PaddlePortalFailureKind.Forbidden,
            TaskCanceledException when !requestToken.IsCancellationRequested
                => PaddlePortalFailureKind.TimedOut,
            TaskCanceledException => PaddlePortalFailureKind.Unhandled,
            HttpRequestException => PaddlePortalFailureKind.Unavailable,
            InvalidDataException or InvalidOperationException or JsonException => PaddlePortalFailureKind.Defect,
            _ => PaddlePortalFailureKind.Unhandled
        };

    // Whether the background subscription-reconciliation service should run under the given
    // configuration. A testing host never runs it. A host whose public URL is a loopback
    // address does not run it unless explicitly allowed. VELLATOR_PADDLE_RECONCILE is an
    // operator override: "on" enables the service, "off" disables it; on null, the service
    // runs when the payment mode permits external Paddle effects or the Paddle environment
    // is live.
    internal static bool ShouldRunBackgroundReconciliation(
        bool isTestingEnvironment,
        string? publicUrl,
        string? allowLoopbackOverride,
        string? paymentsMode,
        string paddleEnvironment,
        string? reconcileOverride)
    {
        // Checked first, so no override or environment can enable reconciliation under a testing
        // host.
        if (isTestingEnvironment)
        {
            return false;
        }

        // A missing, relative or unparseable URL skips the loopback guard. The guard runs before
        // the override, so VELLATOR_PADDLE_RECONCILE=on alone cannot enable a loopback host.
        if (Uri.TryCreate(publicUrl?.Trim(), UriKind.Absolute, out var parsedPublicUrl)
            && parsedPublicUrl.IsLoopback)
        {
            // No buyer can browse to a loopback host, so an unattended sweep stays off there
            // unless the host opts in with VELLATOR_ALLOW_LOOPBACK_PADDLE_RECONCILE=true.
            if (!string.Equals(
                    allowLoopbackOverride?.Trim(),
                    "true",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        var verdict = ParseReconcileOverride(reconcileOverride);
        // An explicit off wins even when the environment is live.
        if (verdict == false)
        {
            return false;
        }

        // With no override, a live environment turns the service on by itself; for example " Live
        // " counts after trimming and case-insensitive comparison.
        return verdict is true
            || PaymentsModeConfiguration.AllowsExternalMutations(paymentsMode)
            || string.Equals(paddleEnvironment?.Trim(), "live", StringComparison.OrdinalIgnoreCase);
    }

    // On / off (and the usual boolean spellings): on enables, off disables, anything else is
    // unrecognized and falls back to the automatic rule. Kept separate from the automatic rule
    // so a typo cannot silently flip a host's behavior in either direction.
    internal static bool? ParseReconcileOverride(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "on" or "true" or "yes" or "1" => true,
        "no" or "off" or "false" or "0" => false,
        _ => null
    };

    // An unrecognised value is ignored and the log names it: an operator who typed it meant
    // to control the service on that host, and only the log could tell that they believed
    // they had.
    internal static bool WarnIfReconcileOverrideUnrecognised(string? raw, ILogger logger)
    {
        // Returns true only when it actually warned; null, blank and recognised values log
        // nothing.
        if (string.IsNullOrWhiteSpace(raw) || ParseReconcileOverride(raw) is not null)
        {
            return false;
        }

        logger.LogWarning(
            "{Message} Value: {Value}",
            "VELLATOR_PADDLE_RECONCILE has an unrecognised value and is ignored; use on/off (true/false, 1/0, yes/no).",
            raw.Trim());
        Telemetry.CaptureNotice(
            "VELLATOR_PADDLE_RECONCILE has an unrecognised value and is ignored; use on/off (true/false, 1/0, yes/no).",
            "billing",
            "paddle.reconcile.override_unrecognised");
        return true;
    }

    // A clean sweep clears the sweep failure cooldowns: the next failure then reports,
    // rather than waiting out a cooldown that outlived the outage it was already reporting on.
    internal static void NoteReconcileSuccess()
    {
        // Only the sweep fingerprints are cleared here; the two customer-scoped fingerprints keep
        // their stamps until their own 24-hour window runs out.
        LastReconcileNoticeTicks.TryRemove(ReconcileSweepNoticeFingerprint, out _);
        LastReconcileNoticeTicks.TryRemove(ReconcileForbiddenNoticeFingerprint, out _);
    }

    // Per-process by intent: a restart firing one extra notice into a support intake the
    // 24-hour window keeps bounded is the proportionate price of no external state.
    internal static void ResetReconcileNoticeCooldownsForTesting() =>
        LastReconcileNoticeTicks.Clear();

    // Defects and unhandled failures are reported as errors every time. Other failures are
    // reported as notices at most once per kind within the cooldown, and a rejected credential
    // has its own fingerprint so another kind's cooldown cannot withhold that diagnosis.
    internal static void ReportReconcileFailure(
        Exception exception,
        CancellationToken stoppingToken,
        bool customerScoped = false,
        long? nowTickCount64 = null)
    {
        // stoppingToken stands in for the request token, so a cancellation caused by host shutdown
        // classifies as Unhandled rather than TimedOut.
        var kind = ClassifyPortalFailure(exception, stoppingToken);
        if (kind is PaddlePortalFailureKind.Defect or PaddlePortalFailureKind.Unhandled)
        {
            Telemetry.CaptureError(
                customerScoped
                    ? "Paddle subscription reconciliation failed for a linked customer."
                    : "Paddle subscription reconciliation sweep failed.",
                exception);
            return;
        }

        var subject = customerScoped
            ? "Paddle customer subscription reconciliation could not complete"
            : "Paddle subscription reconciliation sweep could not complete";
        var rejected = kind == PaddlePortalFailureKind.Forbidden;
        // A timeout gets a fixed sentence instead of the exception text; only a rejected
        // credential gets the permission hint appended.
        var message = (kind == PaddlePortalFailureKind.TimedOut
                ? subject + ": Paddle did not answer before the request timeout"
                : subject + ": " + exception.Message)
            + (rejected
                ? " — the Paddle API key is rejected or lacks the subscription read permission"
                : string.Empty);
        // Four separate slots, so a customer-scoped 403 claims customer_forbidden and neither
        // blocks nor is blocked by a sweep timeout.
        var fingerprint = rejected
            ? customerScoped
                ? ReconcileCustomerForbiddenNoticeFingerprint
                : ReconcileForbiddenNoticeFingerprint
            : customerScoped
                ? ReconcileCustomerNoticeFingerprint
                : ReconcileSweepNoticeFingerprint;
        // A test can pass its own millisecond count; otherwise the monotonic TickCount64 is used.
        if (!TryClaimReconcileNoticeSlot(fingerprint, nowTickCount64 ?? Environment.TickCount64))
        {
            return;
        }

        Telemetry.CaptureNotice(message, "billing", fingerprint);
    }

    // The atomic check-and-mark. A wall clock moved BACKWARDS must not silence reporting:
    // comparing a timestamp that later went backwards would wrongly find the fingerprint
    // "recent" and drop a genuine failure notice. A monotonic millisecond count can only ever
    // move forward, so an elapsed interval stays trustworthy across a clock adjustment.
    private static bool TryClaimReconcileNoticeSlot(string fingerprint, long nowMs)
    {
        // Twenty-four hours is 86,400,000 ms. With a last stamp of 1,000, a call at 86,400,999 is
        // 86,399,999 ms later and is suppressed; a call at 86,401,000 claims the slot.
        var cooldownMs = (long)ReconcileNoticeCooldown.TotalMilliseconds;
        while (true)
        {
            if (LastReconcileNoticeTicks.TryGetValue(fingerprint, out var lastMs))
            {
                if (nowMs - lastMs < cooldownMs)
                {
                    return false;
                }

                // Compare-exchange, not a plain indexer store: between the TryGetValue
                // above and whatever writes this key last, a NoteReconcileSuccess can
                // remove the stamp outright or a concurrent caller can arm it again -
                // either one makes an unconditional store overwrite wrongly, and lets
                // two timeouts pass one window's single claim. Only the caller whose
                // update actually lands wins this window.
                if (!LastReconcileNoticeTicks.TryUpdate(fingerprint, nowMs, lastMs))
                {
                    // A lost race retries from the top rather than returning, so the winner's new
                    // stamp is what decides this caller.
                    continue;
                }

                return true;
            }

            // TryAdd fails when another caller stamped the key since TryGetValue, so the loop
            // re-reads and may then hit that fresh stamp and return false.
            if (LastReconcileNoticeTicks.TryAdd(fingerprint, nowMs))
            {
                break;
            }
        }

        return true;
    }

    internal async Task<Uri> CreateCustomerPortalSessionAsync(
        string customerId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(BaseUri, $"customers/{Uri.EscapeDataString(customerId)}/portal-sessions"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so a failure message can include the described
        // error envelope.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var bodyDescription = DescribeError(body);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Paddle customer portal request failed with HTTP {(int)response.StatusCode}{bodyDescription}.",
                inner: null,
                statusCode: response.StatusCode);
        }
        // A success body that is not JSON throws JsonException, which ClassifyPortalFailure maps
        // to Defect.
        using var document = JsonDocument.Parse(body);
        // Only an absolute https overview URL is returned; any other shape raises
        // InvalidDataException, also a Defect.
        if (!document.RootElement.TryGetProperty("data", out var data)
            || !data.TryGetProperty("urls", out var urls)
            || !urls.TryGetProperty("general", out var general)
            || !general.TryGetProperty("overview", out var overview)
            || overview.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(overview.GetString(), UriKind.Absolute, out var overviewUri)
            || overviewUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Paddle did not return a valid HTTPS customer portal URL.");
        }

        return overviewUri;
    }

    internal Task<IReadOnlyList<PaddleSubscriptionSnapshot>> ListSubscriptionsAsync(
        string customerId,
        CancellationToken cancellationToken) =>
        ListSubscriptionsAsync(customerId, cancellationToken, true);

    internal Task<IReadOnlyList<PaddleSubscriptionSnapshot>> ListSubscriptionsAsync(CancellationToken cancellationToken) =>
        ListSubscriptionsAsync(customerId: null, cancellationToken, false);

    internal async Task<PaddleSubscriptionSnapshot> GetSubscriptionAsync(
        string subscriptionId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(BaseUri, $"subscriptions/{Uri.EscapeDataString(subscriptionId)}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var bodyDescription = DescribeError(body);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Paddle subscription lookup failed with HTTP {(int)response.StatusCode}{bodyDescription}.",
                inner: null,
                statusCode: response.StatusCode);
        }
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Paddle did not return subscription data.");
        }

        var subscription = PaddleSubscriptionSnapshot.From(data);
        // A snapshot whose id differs from the one requested is rejected rather than returned as
        // if it were that subscription.
        if (!string.Equals(subscription.Id, subscriptionId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Paddle returned a different subscription.");
        }

        return subscription;
    }

    internal Task<JsonElement> PreviewSubscriptionChangeAsync(
        string subscriptionId,
        string priceId,
        string prorationBillingMode,
        CancellationToken cancellationToken) =>
        SendSubscriptionChangeAsync(subscriptionId, priceId, prorationBillingMode, preview: true, cancellationToken);

    internal Task<JsonElement> ApplySubscriptionChangeAsync(
        string subscriptionId,
        string priceId,
        string prorationBillingMode,
        CancellationToken cancellationToken) =>
        SendSubscriptionChangeAsync(subscriptionId, priceId, prorationBillingMode, preview: false, cancellationToken);

    internal async Task<JsonElement> CancelSubscriptionAtPeriodEndAsync(
        string subscriptionId,
        CancellationToken cancellationToken) =>
        await CancelSubscriptionAsync(subscriptionId, "next_billing_period", cancellationToken);

    internal async Task<JsonElement> CancelSubscriptionImmediatelyAsync(
        string subscriptionId,
        CancellationToken cancellationToken) =>
        await CancelSubscriptionAsync(subscriptionId, "immediately", cancellationToken);

    private async Task<JsonElement> CancelSubscriptionAsync(
        string subscriptionId,
        string effectiveFrom,
        CancellationToken cancellationToken)
    {
        // The id is checked for its "sub_" prefix before any request, so an empty or foreign id
        // never reaches Paddle.
        if (string.IsNullOrWhiteSpace(subscriptionId) || !subscriptionId.StartsWith("sub_", StringComparison.Ordinal))
        {
            throw new ArgumentException("A Paddle subscription ID is required.", nameof(subscriptionId));
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(BaseUri, $"subscriptions/{Uri.EscapeDataString(subscriptionId)}/cancel"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { effective_from = effectiveFrom }),
            Encoding.UTF8,
            "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var bodyDescription = DescribeError(body);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Paddle subscription cancellation failed with HTTP {(int)response.StatusCode}{bodyDescription}.",
                inner: null,
                statusCode: response.StatusCode);
        }

        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.String
            || !string.Equals(id.GetString(), subscriptionId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Paddle did not return subscription cancellation data.");
        }

        // A period-end cancel counts as done only when scheduled_change.action is "cancel"; an
        // immediate one only when status is exactly "canceled".
        if (effectiveFrom == "next_billing_period")
        {
            if (!data.TryGetProperty("scheduled_change", out var scheduledChange)
                || scheduledChange.ValueKind != JsonValueKind.Object
                || !scheduledChange.TryGetProperty("action", out var action)
                || action.ValueKind != JsonValueKind.String
                || !string.Equals(action.GetString(), "cancel", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Paddle did not confirm the scheduled cancellation.");
            }
        }
        else if (!data.TryGetProperty("status", out var status)
                || status.ValueKind != JsonValueKind.String
                || !string.Equals(status.GetString(), "canceled", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Paddle did not confirm the immediate cancellation.");
        }

        // Cloned because the JsonDocument is disposed on return and the returned element must
        // outlive it.
        return data.Clone();
    }

    private async Task<JsonElement> SendSubscriptionChangeAsync(
        string subscriptionId,
        string priceId,
        string prorationBillingMode,
        bool preview,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(subscriptionId) || !subscriptionId.StartsWith("sub_", StringComparison.Ordinal))
        {
            throw new ArgumentException("A Paddle subscription ID is required.", nameof(subscriptionId));
        }

        if (string.IsNullOrWhiteSpace(priceId) || !priceId.StartsWith("pri_", StringComparison.Ordinal))
        {
            throw new ArgumentException("A Paddle price ID is required.", nameof(priceId));
        }

        // Only these three proration modes are sent; anything else fails before a request is made.
        if (prorationBillingMode is not ("prorated_immediately"
            or "prorated_next_billing_period"
            or "do_not_bill"))
        {
            throw new ArgumentException(
                "Unsupported Paddle proration mode.",
                nameof(prorationBillingMode));
        }

        // Preview and apply send the same body to different paths, so a preview describes exactly
        // the change an apply would request.
        var relativePath = preview
            ? $"subscriptions/{Uri.EscapeDataString(subscriptionId)}/preview"
            : $"subscriptions/{Uri.EscapeDataString(subscriptionId)}";
        using var request = new HttpRequestMessage(HttpMethod.Patch, new Uri(BaseUri, relativePath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        // The item list holds a single price at quantity 1, and prevent_change asks Paddle to
        // leave the subscription as it was if the resulting payment fails.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new
            {
                items = new[] { new { price_id = priceId, quantity = 1 } },
                proration_billing_mode = prorationBillingMode,
                on_payment_failure = "prevent_change"
            }),
            Encoding.UTF8,
            "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var bodyDescription = DescribeError(body);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Paddle subscription {(preview ? "preview" : "update")} failed with HTTP {(int)response.StatusCode}{bodyDescription}.",
                inner: null,
                statusCode: response.StatusCode);
        }

        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Paddle did not return subscription change data.");
        }

        // Cloned for the same reason as the cancellation result: the document is disposed on
        // return.
        return data.Clone();
    }

    private async Task<IReadOnlyList<PaddleSubscriptionSnapshot>> ListSubscriptionsAsync(
        string? customerId,
        CancellationToken cancellationToken,
        bool filterByCustomer)
    {
        // A customer id is required only for the filtered listing; the unfiltered overload passes
        // null deliberately.
        if (filterByCustomer && string.IsNullOrWhiteSpace(customerId))
        {
            throw new ArgumentException("Paddle customer ID is required.", nameof(customerId));
        }

        // per_page=200 is part of the first URL only; later pages follow Paddle's next link as
        // given.
        var subscriptionsPath = filterByCustomer
            ? $"subscriptions?customer_id={Uri.EscapeDataString(customerId!)}&per_page=200"
            : "subscriptions?per_page=200";
        return await ListSubscriptionsCoreAsync(
            new Uri(BaseUri, subscriptionsPath),
            cancellationToken);
    }

    private async Task<IReadOnlyList<PaddleSubscriptionSnapshot>> ListSubscriptionsCoreAsync(
        Uri? firstPage,
        CancellationToken cancellationToken)
    {
        var subscriptions = new List<PaddleSubscriptionSnapshot>();
        var next = firstPage;
        var page = 0;
        // At 200 per page and at most 20 pages, up to 4,000 subscriptions can be read before the
        // cap applies.
        while (next is not null && page < 20)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, next);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            request.Headers.TryAddWithoutValidation("Skip-Count", "true");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var bodyDescription = DescribeError(body);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"Paddle subscription list failed with HTTP {(int)response.StatusCode}{bodyDescription}.",
                    inner: null,
                    statusCode: response.StatusCode);
            }
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Paddle did not return a subscription array.");
            }

            foreach (var element in data.EnumerateArray())
            {
                subscriptions.Add(PaddleSubscriptionSnapshot.From(element));
            }

            next = ReadNextPage(document.RootElement);
            page++;
        }

        // Running out of pages while Paddle still reports more throws rather than returning a
        // partial list.
        if (next is not null)
        {
            throw new InvalidDataException("Paddle subscription pagination exceeded the safety limit.");
        }

        return subscriptions;
    }

    private Uri? ReadNextPage(JsonElement root)
    {
        // has_more must be present as a JSON boolean on every page, including the last, or the
        // whole listing fails.
        if (!root.TryGetProperty("meta", out var meta)
            || !meta.TryGetProperty("pagination", out var pagination)
            || !pagination.TryGetProperty("has_more", out var hasMore)
            || hasMore.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("Paddle returned invalid subscription pagination metadata.");
        }

        if (!hasMore.GetBoolean())
        {
            return null;
        }

        // The next link must be absolute https on the same host as BaseUri, because the loop sends
        // the bearer API key to whatever URL this returns.
        if (!pagination.TryGetProperty("next", out var next)
            || next.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(next.GetString(), UriKind.Absolute, out var nextUri)
            || nextUri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(nextUri.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Paddle returned an invalid pagination URL.");
        }

        return nextUri;
    }

    private const string ReconcileSweepNoticeFingerprint = "paddle.reconcile.sweep_failed";
    private const string ReconcileForbiddenNoticeFingerprint = "paddle.reconcile.api_forbidden";
    private const string ReconcileCustomerNoticeFingerprint = "paddle.reconcile.customer_failed";
    private const string ReconcileCustomerForbiddenNoticeFingerprint = "paddle.reconcile.customer_forbidden";

    private static readonly TimeSpan ReconcileNoticeCooldown = TimeSpan.FromHours(24);

    /// <summary>
    /// Keyed by fingerprint; the value is the Environment.TickCount64 reading of the last claimed
    /// notice. Static, so every client instance in the process shares one cooldown per kind.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> LastReconcileNoticeTicks =
        new(StringComparer.Ordinal);

    internal static void AddStringField(List<string> parts, JsonElement element, string name)
    {
        // Keeps only 1 to 64 ASCII letters, digits, '-' or '_'. A value such as "a b" is dropped,
        // so no free text from Paddle enters the exception message.
        if (element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 64 } text
            && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
        {
            parts.Add(name + "=" + text);
        }
    }
}
