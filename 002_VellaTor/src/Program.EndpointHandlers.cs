/*
 * These handlers back the server's HTTP endpoints. Several are thin adapters: session checks, the
 * device-join upsert, push-failure reporting and the premium lookup. The tunnel and remote-desktop
 * handlers answer 400 to any request that is not a WebSocket request and pass the rest to their
 * broker. Two checkout handlers normalise and validate plan, billing period and purpose, then
 * create a checkout correlation through the billing store while holding the shared locker. One
 * handler starts from a signed-in session and one from an email plus one-time code. Two public
 * lookups validate a 32-character hex correlation id and report a checkout's details or purchase
 * outcome.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Npgsql;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using VellaTor.Core;
using VellaTor.Core.Auth;
using FastRsync.Delta;
using FastRsync.Signature;
using FastRsync.Core;
using PatchPackageWriter = global::FastRsync.Delta.DeltaBuilder;
using SignatureFileReader = global::FastRsync.Signature.SignatureReader;
using SignatureFileWriter = global::FastRsync.Signature.SignatureBuilder;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Server;

internal partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Delegates to the shared signed-in check against the metadata database and returns either
        /// a session or a ready-made failure result. The contact clipboard variants below make the
        /// identical call.
        /// </summary>
        internal Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSessionForDeviceJoin(HttpRequest request)
            => Program.RequireSignedInSessionAsync(request, metadataDbPath);

        /// <summary>
        /// The caller supplies the open connection and transaction, so this write joins the
        /// caller's unit of work rather than committing by itself.
        /// </summary>
        internal async Task<DeviceRegistrationRecord> UpsertJoiningDeviceAsync(DbConnection connection, DbTransaction transaction, DeviceJoinRequestRecord joinRequest, DateTimeOffset nowUtc, HttpRequest request, CancellationToken cancellationToken, VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.TrustedDeviceKeyReplacement trustedReplacement)
        {
            DeviceRegistrationRecord b;
            // The flags mark the device signed in, but only when its earlier sign-in had expired,
            // and let it replace the expected clipboard head with no generation expectations. A
            // missing joining public key is stored as an empty string, while the E2E key is passed
            // through as-is.
            b = await UpsertDeviceRegistrationAsync(connection, transaction, joinRequest.JoiningDeviceId, joinRequest.AccountUserId, joinRequest.JoiningDeviceName, joinRequest.JoiningPlatform, joinRequest.JoiningPublicKey ?? string.Empty, nowUtc, setSignedIn: true, signinRequirePreviouslyExpired: true, joinRequest.JoiningE2ePublicKey, replaceExpectedClipboardHead: true, expectedActivationGeneration: null, expectedClipboardKeysetGeneration: null, Program.NormalizeTrafficMarkerAuthorization(request, options.TrafficMarkerToken), lifecycleLedger, Program.NormalizedLocalApiWriteCapability(request), cancellationToken, user: null, trustedKeyReplacement: trustedReplacement);
            return b;
        }

        /// <summary>
        /// Returns the ids of the owner's devices trusted for the clipboard keyset as of nowUtc,
        /// leaving out the device that is joining.
        /// </summary>
        internal Task<IReadOnlyList<string>> GetTrustedKeysetDeviceIdsAsync(string ownerUserId, string joiningDeviceId, DateTimeOffset nowUtc)
            => Program.GetTrustedClipboardKeysetDeviceIdsExcludingAsync(metadataDbPath, ownerUserId, joiningDeviceId, nowUtc);

        internal Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSessionForContactClipboard(HttpRequest request)
            => Program.RequireSignedInSessionAsync(request, metadataDbPath);

        /// <summary>
        /// Records one failure twice: as an error log entry with the context as a structured
        /// property, and as a telemetry error whose message has the context appended.
        /// </summary>
        internal void ReportContactClipboardPushFailure(Exception exception, string context)
        {
            global::Microsoft.Extensions.Logging.LoggerExtensions.LogError(app!.Logger, exception, "Push: Contact Clipboard notification failed ({Context})", new object[1] { context });
            global::VellaTor.Core.Diagnostics.Telemetry.CaptureError("Contact Clipboard push failed (" + context + ")", exception);
        }

        internal Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSessionForContactClipboardPush(HttpRequest request)
            => Program.RequireSignedInSessionAsync(request, metadataDbPath);

        /// <summary>
        /// The user is loaded from the metadata database and handed straight to IsPremiumUser,
        /// which makes the premium decision.
        /// </summary>
        internal async Task<bool> IsUserPremiumAsync(string userId)
        {
            UserRecord b;
            UserRecord c = await Program.GetUserAsync(metadataDbPath, userId);
            b = c;
            return IsPremiumUser(b);
        }

        /// <summary>
        /// Produces no result of its own; the tunnel broker builds the IResult for the named
        /// target.
        /// </summary>
        internal async Task<IResult> GetTunnelTargetInfoAsync(HttpContext context, string target)
            => await tunnelBroker!.GetTargetInfoAsync(context, target);

        /// <summary>
        /// The broker is reached only for WebSocket requests. Any other request gets a bare 400
        /// with an empty body.
        /// </summary>
        internal async Task HandleTunnelControlAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await tunnelBroker!.HandleControlAsync(context);
            }
        }

        /// <summary>
        /// Same WebSocket gate as the control handler. The target and the optional port go to the
        /// broker unchanged, and a null port is left for the broker to interpret.
        /// </summary>
        internal async Task HandleTunnelOpenAsync(HttpContext context, string target, int? port)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await tunnelBroker!.HandleOpenAsync(context, target, port);
            }
        }

        /// <summary>
        /// Same WebSocket gate. The tunnel id from the route selects the data stream inside the
        /// broker.
        /// </summary>
        internal async Task HandleTunnelDataAsync(HttpContext context, string tunnelId)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await tunnelBroker!.HandleDataAsync(context, tunnelId);
            }
        }

        /// <summary>
        /// Like the tunnel info endpoint, but served by the remote-desktop broker.
        /// </summary>
        internal async Task<IResult> GetRemoteDesktopInfoAsync(HttpContext context, string target)
            => await remoteDesktopBroker!.GetInfoAsync(context, target);

        /// <summary>
        /// Remote-desktop counterpart of the tunnel handlers: a non-WebSocket request ends with
        /// status 400, and a WebSocket request is handed to the broker.
        /// </summary>
        internal async Task HandleRemoteDesktopControlAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await remoteDesktopBroker!.HandleControlAsync(context);
            }
        }

        /// <summary>
        /// The target from the route goes to the broker only after the WebSocket check passes.
        /// </summary>
        internal async Task HandleRemoteDesktopOpenAsync(HttpContext context, string target)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await remoteDesktopBroker!.HandleOpenAsync(context, target);
            }
        }

        /// <summary>
        /// The session value from the route identifies the remote-desktop data stream inside the
        /// broker.
        /// </summary>
        internal async Task HandleRemoteDesktopDataAsync(HttpContext context, string session)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
            }
            else
            {
                await remoteDesktopBroker!.HandleDataAsync(context, session);
            }
        }

        /// <summary>
        /// Liveness answer built only from configuration and the clock, with no external
        /// dependency, so it succeeds whenever the process can serve requests.
        /// </summary>
        internal IResult GetLiveHealth()
            => Results.Ok(new
            {
                status = "live",
                service = "vellator-server",
                environment = options.EnvironmentName,
                time = DateTimeOffset.UtcNow,
            });

        /// <summary>
        /// Every field except the environment and time is a literal; the handler performs no
        /// database or migration check before answering 200.
        /// </summary>
        internal IResult GetReadyHealth()
            => Results.Ok(new
            {
                status = "ok",
                service = "vellator-server",
                environment = options.EnvironmentName,
                migrationsApplied = true,
                readinessPath = "/health/live",
                time = DateTimeOffset.UtcNow,
            });

        /// <summary>
        /// Signed-in checkout. Validation runs in this order: session, user, pending deletion,
        /// premium gate, catalog configuration, target, idempotency key, existing subscription. The
        /// first failing step decides the response.
        /// </summary>
        internal async Task<IResult> CreateCheckoutAsync(HttpRequest request, PaddleCheckoutRequest payload)
        {
            IResult b;
            (AuthAccessValidation? Session, IResult? Failure) c = await Program.RequireSignedInSessionAsync(request, metadataDbPath);
            (AuthAccessValidation? Session, IResult? Failure) d = c;
            // The session is read before Failure is tested; it is used only after a null Failure
            // shows the check passed.
            AuthAccessValidation session = d.Session;
            b = d.Failure;
            if (b != null)
            {
                return b;
            }

            // The session check runs before the lock is taken. Every later return inside the try,
            // including error paths, reaches the finally that releases the lock.
            await locker.WaitAsync();
            try
            {
                UserRecord? user = await Program.GetUserAsync(metadataDbPath, session.UserId);
                if (user == null)
                {
                    return Results.NotFound(new
                    {
                        error = "user_not_found"
                    });
                }

                bool g;
                string h;
                string i;
                bool l;
                string? m;
                IResult? p;
                VellaTor.Server.PaddleActiveSubscription? r;
                // A user whose account deletion job is active gets 409 before any billing state is
                // read or written.
                bool v = await new AccountDeletionJobStore(metadataDbPath).IsActiveAsync(user.UserId);
                if (v)
                {
                    return Results.Conflict(new { error = "account_deletion_in_progress" });
                }
                // Checkout proceeds only when IsPremiumUser returns true for the loaded user;
                // otherwise the response is 503 with reasonCode sales_not_live.
                g = IsPremiumUser(user);
                if (!g)
                {
                    return Results.Problem(
                        statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: "Checkout is not available for this account",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "sales_not_live",
                        });
                }

                // Without a configured catalog no price can be resolved, so the request stops with
                // a 503 carrying a distinct reason code.
                if (!paddleCatalog!.IsConfigured)
                {
                    return Results.Problem(
                        statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: "Paddle checkout is not configured",
                        extensions: new Dictionary<string, object?>
                        {
                            ["reasonCode"] = "paddle_catalog_unconfigured",
                        });
                }

                // Missing values default to pro, annual and subscription, and input is trimmed and
                // lower-cased; for example " Monthly " becomes "monthly".
                string plan = (payload.Plan ?? "pro").Trim().ToLowerInvariant();
                string billingPeriod = (payload.BillingPeriod ?? "annual").Trim().ToLowerInvariant();
                string purpose = (payload.Purpose ?? "subscription").Trim().ToLowerInvariant();
                // Only the subscription purpose is served here; any other purpose gets 400
                // purpose_specific_checkout_required.
                if (purpose != "subscription")
                {
                    return Results.BadRequest(new { error = "purpose_specific_checkout_required" });
                }

                // Any plan starting with team_ gets the same 400, so no team plan reaches the
                // target check below.
                if (plan.StartsWith("team_", StringComparison.Ordinal))
                {
                    return Results.BadRequest(new { error = "purpose_specific_checkout_required" });
                }

                // Rejects unknown periods or plans and a mismatched pairing. The pairing test is
                // (plan is founder_lifetime) != (period is one_time), so founder_lifetime+annual
                // gives true != false and is rejected, while pro+monthly gives false != false and
                // passes. The target must also resolve to a catalog price.
                if (!new[] { "monthly", "annual", "one_time" }.Contains(billingPeriod)
                    || !new[] { "pro", "founder_lifetime", "team_10", "team_20", "team_30" }.Contains(plan)
                    || plan == "founder_lifetime" != (billingPeriod == "one_time")
                    || paddleCatalog.Resolve(plan, billingPeriod) is null)
                {
                    return Results.BadRequest(new { error = "unsupported_checkout_target" });
                }

                // The founder lifetime cap comes from options so the store can raise
                // FounderLifetimeSoldOutException, handled below.
                VellaTor.Server.PaddleBillingStore billingStore = new VellaTor.Server.PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap);
                // An idempotency key can come from the Idempotency-Key header or from the body;
                // the first header value is trimmed, and each source may be null.
                h = request.Headers["Idempotency-Key"].FirstOrDefault()?.Trim();
                i = payload.IdempotencyKey?.Trim();
                // Only when both sources are blank is a legacy intent id built from the request's
                // user, plan, period, source, moment, purpose, revision (default 1), digest and
                // aggregate id. Otherwise it stays null.
                l = string.IsNullOrWhiteSpace(h) && string.IsNullOrWhiteSpace(i);
                string legacyIntentId = l
                    ? PaddleBillingStore.BuildLegacyCheckoutIntentId(
                        user.UserId,
                        plan,
                        billingPeriod,
                        payload.Source ?? "app",
                        payload.UpgradeMoment,
                        purpose,
                        payload.IntentRevision ?? 1,
                        payload.IntentDigest,
                        payload.AggregateId)
                    : null;
                // The body key is forwarded only outside the legacy case, and the legacy flag is
                // passed as the resolver's fourth argument. A non-null failure result from the
                // resolver is returned as-is.
                m = l ? null : i;
                (string requestIdempotencyKey, p) = Program.ResolveCheckoutMutationKey(request, payload.IdempotencyKey, m, l);
                if (p != null)
                {
                    return p;
                }

                // Looks up the user's current personal managed subscription before a new checkout
                // is started.
                r = await billingStore!.ResolvePersonalManagedSubscriptionForUserAsync(user.UserId);
                // Here an existing subscription blocks checkout only when the payments-mode policy
                // says a subscription change is required. The email flow below blocks on any
                // existing subscription.
                bool personalSubscriptionConflict = r is not null
                    && VellaTor.Server.PaddleCheckoutPolicy.RequiresSubscriptionChange(options.PaymentsMode, true);
                if (personalSubscriptionConflict)
                {
                    return Results.Conflict(new
                    {
                        error = "subscription_change_required",
                        activePlan = r!.PlanId,
                        activeBillingPeriod = r.BillingPeriod,
                        detail = "Use Manage billing to change an existing subscription.",
                    });
                }

                try
                {
                    // The base URL depends on the payments mode and may use the
                    // VELLATOR_SANDBOX_CHECKOUT_BASE_URL environment variable; Resolve receives
                    // null when the variable is unset.
                    Uri checkoutBaseUrl = VellaTor.Server.BillingCheckoutUrlPolicy.Resolve(
                        options.PaymentsMode,
                        Environment.GetEnvironmentVariable("VELLATOR_SANDBOX_CHECKOUT_BASE_URL"));
                    // Both the resolved idempotency key and the legacy intent id go to the store,
                    // which can throw the two conflict exceptions handled below.
                    PaddleCheckoutCorrelationResult checkout = await billingStore.CreateCheckoutCorrelationAsync(
                        user.UserId,
                        plan,
                        billingPeriod,
                        payload.Source ?? "app",
                        payload.UpgradeMoment,
                        now: DateTimeOffset.UtcNow,
                        purpose: purpose,
                        idempotencyKey: requestIdempotencyKey,
                        intentRevision: payload.IntentRevision ?? 1,
                        intentDigest: payload.IntentDigest,
                        aggregateId: payload.AggregateId,
                        legacyIntentId: legacyIntentId);

                    // Setting Query replaces any query on the base URL with four escaped values:
                    // correlation id, plan, period and source (default app).
                    var url = new UriBuilder(checkoutBaseUrl)
                    {
                        Query =
                            $"checkout={Uri.EscapeDataString(checkout.CorrelationId)}"
                            + $"&plan={Uri.EscapeDataString(checkout.PlanId)}"
                            + $"&period={Uri.EscapeDataString(checkout.BillingPeriod)}"
                            + $"&src={Uri.EscapeDataString(payload.Source ?? "app")}",
                    };
                    // The response echoes the correlation details and puts the correlation id in
                    // customData as clientReferenceId. Expiry is written in round-trip "O" format
                    // in UTC.
                    string checkoutUrl = url.Uri.ToString();
                    return Results.Ok(new
                    {
                        checkoutUrl,
                        correlationId = checkout.CorrelationId,
                        priceId = checkout.PriceId,
                        planId = checkout.PlanId,
                        billingPeriod = checkout.BillingPeriod,
                        purpose = checkout.Purpose,
                        intentRevision = checkout.IntentRevision,
                        intentDigest = checkout.IntentDigest,
                        aggregateId = checkout.AggregateId,
                        environment = checkout.Environment,
                        expiresAt = checkout.ExpiresAt.UtcDateTime.ToString("O"),
                        customData = new { clientReferenceId = checkout.CorrelationId },
                    });
                }
                catch (FounderLifetimeSoldOutException)
                {
                    // The founder lifetime cap was reached, so the response is 409 with no
                    // checkout created.
                    return Results.Conflict(new { error = "founder_lifetime_sold_out" });
                }
                catch (PaddleCheckoutIdempotencyConflictException)
                {
                    // The same idempotency key was already bound to a different intent, so the
                    // response is 409 and the earlier intent is left unchanged.
                    return Results.Conflict(new
                    {
                        error = "idempotency_key_reused",
                        detail = "This idempotency key is already bound to a different checkout intent."
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // Other invalid-operation failures during URL resolution or correlation
                    // creation are logged with the user id and returned as a generic 503.
                    app!.Logger.LogError(ex, "Rejected Paddle checkout bootstrap for user {UserId}", user.UserId);
                    return Results.Problem(
                        statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: "Paddle checkout is unavailable",
                        extensions: null);
                }
            }
            finally
            {
                // Runs on every exit path from the try, including early returns and the exception
                // branches, so the locker is always released.
                locker!.Release();
            }
        }

        /// <summary>
        /// Email checkout for callers without a session: the caller proves ownership of the email
        /// with a login one-time code, and a user record is created when none exists.
        /// </summary>
        internal async Task<IResult> CreateEmailCheckoutAsync(HttpRequest request, PaddleEmailCheckoutRequest payload)
        {
            // The key resolver runs first and with requireKey false, so a request without an
            // idempotency key may still proceed.
            IResult b;
            (string requestIdempotencyKey, b) = Program.ResolveCheckoutMutationKey(request, payload.IdempotencyKey, null, requireKey: false);
            if (b != null)
            {
                return b;
            }
            // Purpose and team-plan checks return the same problem code as the signed-in flow,
            // with a detail pointing to the dedicated flows.
            string email = EmailAuthValidation.NormalizeEmail(payload.Email);
            string code = payload.Code?.Trim();
            string plan = (payload.Plan ?? "pro").Trim().ToLowerInvariant();
            string billingPeriod = (payload.BillingPeriod ?? "annual").Trim().ToLowerInvariant();
            string purpose = (payload.Purpose ?? "subscription").Trim().ToLowerInvariant();
            if (purpose != "subscription")
            {
                return Program.ProblemResult(400, "purpose_specific_checkout_required", "Use the dedicated Gift or Team checkout flow.");
            }
            if (plan.StartsWith("team_", StringComparison.Ordinal))
            {
                return Program.ProblemResult(400, "purpose_specific_checkout_required", "Use the dedicated Gift or Team checkout flow.");
            }

            // Any blank or invalid email, missing code, unknown plan or period, mismatched
            // founder_lifetime/one_time pairing or target without a price collapses into one 400
            // invalid_checkout_request.
            bool d = email is null
                     || !EmailAuthValidation.IsValidEmail(email)
                     || string.IsNullOrWhiteSpace(code)
                     || !new[] { "monthly", "annual", "one_time" }.Contains(billingPeriod)
                     || !new[] { "pro", "founder_lifetime", "team_10", "team_20", "team_30" }.Contains(plan)
                     || plan == "founder_lifetime" != (billingPeriod == "one_time")
                     || paddleCatalog!.Resolve(plan, billingPeriod) is null;
            bool e = d;
            if (e)
            {
                return Program.ProblemResult(400, "invalid_checkout_request", "Email, code, and billing period are required.");
            }

            // Both a configured catalog and a payments mode that allows external mutations are
            // needed; otherwise 503 sales_not_live is returned before the lock is taken.
            if (!paddleCatalog.IsConfigured || !VellaTor.Server.PaymentsModeConfiguration.AllowsExternalMutations(options.PaymentsMode))
            {
                return Program.ProblemResult(503, "sales_not_live", "Checkout is not available yet.");
            }

            // The OTP check, user creation and correlation creation all run under the shared
            // locker, so only one request at a time does these steps within this handler.
            await locker!.WaitAsync();
            try
            {
                // Once lockout applies to this email's login codes, the request gets 429 before
                // any code is compared.
                bool h = await Program.IsEmailOtpLockedOutAsync(metadataDbPath, email, "login", DateTimeOffset.UtcNow);
                if (h)
                {
                    return Program.ProblemResult(429, "invalid_code", "Too many wrong codes for this email. Wait a while, then try again.");
                }

                // Up to the 10 most recent unconsumed login codes are loaded, and a match against
                // any one of them is accepted; none at all means 400.
                IReadOnlyList<EmailOtpRow> l = await Program.GetMostRecentUnconsumedEmailOtpsAsync(metadataDbPath, email, "login", 10);
                if (l.Count == 0)
                {
                    return Program.ProblemResult(400, "invalid_code", "The code is incorrect.");
                }

                // Each row becomes a candidate in the same order, so verdict indexes map straight
                // back to rows in l.
                List<EmailOtp.EmailOtpCandidate> m = [.. l.Select(row => new EmailOtp.EmailOtpCandidate(row.CodeHash, row.ExpiresAtUtc, row.Attempts, row.DevicesEnrolled))];
                // VerifyAny returns an outcome, the index of the matched candidate and the index
                // of the row to charge a failed attempt to.
                EmailOtp.EmailOtpVerdict verdict = EmailOtp.VerifyAny(m, code!, DateTimeOffset.UtcNow);
                if (verdict.Result != EmailOtpVerifyResult.Matched || verdict.MatchedIndex < 0)
                {
                    // A failed attempt is counted against a single row, and only when the verdict
                    // names one (index ≥ 0).
                    if (verdict.ChargeAttemptIndex >= 0)
                    {
                        await Program.IncrementEmailOtpAttemptsAsync(metadataDbPath, l[verdict.ChargeAttemptIndex].RowId);
                    }

                    // Maps the outcome: Locked gives 429, Expired gives 410, and any other
                    // non-match gives 400, for example a wrong code on a live row. The body says
                    // invalid_code in every case.
                    int statusCode = verdict.Result == EmailOtpVerifyResult.Locked
                        ? 429
                        : verdict.Result == EmailOtpVerifyResult.Expired
                            ? 410
                            : 400;
                    return Program.ProblemResult(statusCode, "invalid_code", "The code is incorrect or expired.");
                }

                // The email was normalised above, and lookup uses that form, so differently cased
                // inputs reach one user if NormalizeEmail folds case.
                UserRecord? existingUser = await Program.GetUserByEmailAsync(metadataDbPath, email!);
                // A new user gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
                string userId = existingUser?.UserId ?? Guid.NewGuid().ToString("N");
                // The pending-deletion check applies only to existing users, because a freshly
                // generated id cannot have a deletion job.
                bool checkoutUserBusy = existingUser is not null;
                if (checkoutUserBusy)
                {
                    checkoutUserBusy = await new AccountDeletionJobStore(metadataDbPath).IsActiveAsync(userId);
                }
                if (checkoutUserBusy)
                {
                    return Results.Conflict(new { error = "account_deletion_in_progress" });
                }
                // A new account is created free with premium expiry at epoch 0, marked real, with
                // email as provider and web-checkout and site recorded as its sources.
                if (existingUser is null)
                {
                    await Program.InsertNewUserAsync(
                        metadataDbPath,
                        userId,
                        email,
                        ServerHelpers.DeriveDisplayName(email),
                        "free",
                        premiumUntilEpochSeconds: 0,
                        DateTimeOffset.UtcNow,
                        accountRealityMode: "real",
                        authProvider: "email",
                        lifecycleLedger,
                        changeSource: "web-checkout",
                        envelopeSource: "site");
                }

                // A just-inserted user is read back so IsPremiumUser sees the stored record.
                UserRecord? user = existingUser ?? await Program.GetUserAsync(metadataDbPath, userId);
                // As in the signed-in flow, checkout continues only when IsPremiumUser accepts the
                // record; otherwise the response is 503.
                if (!IsPremiumUser(user!))
                {
                    return Program.ProblemResult(503, "sales_not_live", "Checkout is not available yet.");
                }

                VellaTor.Server.PaddleBillingStore billingStore = new VellaTor.Server.PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap);
                VellaTor.Server.PaddleActiveSubscription? ex = await billingStore.ResolvePersonalManagedSubscriptionForUserAsync(userId);
                VellaTor.Server.PaddleActiveSubscription? r = ex;
                // Any existing personal managed subscription blocks a new email checkout with 409
                // and reports its plan and period.
                if (r is not null)
                {
                    return Results.Conflict(new
                    {
                        error = "subscription_change_required",
                        activePlan = r.PlanId,
                        activeBillingPeriod = r.BillingPeriod,
                        detail = "Use Manage billing to change an existing subscription."
                    });
                }

                try
                {
                    // The source defaults to site here instead of app, and no legacy intent id is
                    // passed.
                    PaddleCheckoutCorrelationResult checkout = await billingStore.CreateCheckoutCorrelationAsync(
                        userId,
                        plan,
                        billingPeriod,
                        payload.Source ?? "site",
                        payload.UpgradeMoment,
                        now: DateTimeOffset.UtcNow,
                        purpose: purpose,
                        idempotencyKey: requestIdempotencyKey,
                        intentRevision: payload.IntentRevision ?? 1,
                        intentDigest: payload.IntentDigest,
                        aggregateId: payload.AggregateId);
                    // May be null. It is looked up for the checkout's environment and returned
                    // alongside the correlation.
                    string? retainCustomerId = await billingStore.TryResolveRetainCustomerIdAsync(userId, checkout.Environment);
                    return Results.Ok(new
                    {
                        correlationId = checkout.CorrelationId,
                        priceId = checkout.PriceId,
                        planId = checkout.PlanId,
                        billingPeriod = checkout.BillingPeriod,
                        purpose = checkout.Purpose,
                        intentRevision = checkout.IntentRevision,
                        intentDigest = checkout.IntentDigest,
                        aggregateId = checkout.AggregateId,
                        environment = checkout.Environment,
                        expiresAt = checkout.ExpiresAt.UtcDateTime.ToString("O"),
                        customData = new { clientReferenceId = checkout.CorrelationId },
                        retainCustomerId = retainCustomerId,
                    });
                }
                catch (FounderLifetimeSoldOutException)
                {
                    return Results.Conflict(new { error = "founder_lifetime_sold_out" });
                }
                catch (PaddleCheckoutIdempotencyConflictException)
                {
                    return Results.Conflict(new
                    {
                        error = "idempotency_key_reused",
                        detail = "This idempotency key is already bound to a different checkout intent."
                    });
                }
            }
            finally
            {
                // Runs on every exit from the try, so the locker is released after early returns
                // and conflict results too.
                locker!.Release();
            }
        }

        /// <summary>
        /// Public lookup of a pending checkout correlation. Every rejection is a plain 404, so
        /// callers cannot tell a malformed id from an unknown, expired or mismatched one.
        /// </summary>
        internal async Task<IResult> GetCheckoutCorrelationAsync(HttpResponse response, string correlationId)
        {
            // Set before validation so that 404 answers are not cached either.
            response.Headers.CacheControl = "no-store";
            // The id must be exactly 32 hex digits in either case, the same shape as a GUID in "N"
            // format; anything else is rejected without a database read.
            if (correlationId.Length != 32 || !correlationId.All(Uri.IsHexDigit))
            {
                return Results.NotFound();
            }

            // The store validates the correlation at the current time and returns null when it
            // does not pass.
            VellaTor.Server.PaddleCheckoutCorrelationValidation? checkout = await new VellaTor.Server.PaddleBillingStore(metadataDbPath, paddleCatalog).ValidateCheckoutCorrelationAsync(correlationId, DateTimeOffset.UtcNow);
            // The stored environment must match the catalog's exactly (ordinal), and the catalog
            // must still treat the plan, period, price and purpose as publicly available.
            if (checkout is null
                || !string.Equals(checkout.Environment, paddleCatalog!.Environment, StringComparison.Ordinal)
                || !paddleCatalog.IsPublicCheckoutCorrelationAvailable(checkout.PlanId, checkout.BillingPeriod, checkout.PriceId, checkout.Purpose))
            {
                return Results.NotFound();
            }

            return Results.Ok(new
            {
                environment = checkout.Environment,
                planId = checkout.PlanId,
                billingPeriod = checkout.BillingPeriod,
                priceId = checkout.PriceId,
                purpose = checkout.Purpose,
                intentRevision = checkout.IntentRevision,
                intentDigest = checkout.IntentDigest,
                aggregateId = checkout.AggregateId,
                expiresAt = checkout.ExpiresAt.UtcDateTime.ToString("O"),
            });
        }

        /// <summary>
        /// Reports the purchase outcome of a correlation: 404 when not found or not valid, 202
        /// while pending and 200 once completed.
        /// </summary>
        internal async Task<IResult> GetCheckoutConversionAsync(HttpResponse response, string correlationId)
        {
            response.Headers.CacheControl = "no-store";
            if (correlationId.Length != 32 || !correlationId.All(Uri.IsHexDigit))
            {
                return Results.NotFound();
            }

            (string? Environment, string PlanId, string BillingPeriod, string PriceId, string Purpose)? checkout = await Program.GetPaddleCheckoutCorrelationAsync(metadataDbPath, correlationId);
            (string? Environment, string PlanId, string BillingPeriod, string PriceId, string Purpose)? correlation = checkout;
            // Same environment and public-availability checks as the correlation lookup, applied
            // to the raw stored row, so an expired correlation can still be looked up here.
            if (correlation is null
                || !string.Equals(correlation.Value.Environment, paddleCatalog!.Environment, StringComparison.Ordinal)
                || !paddleCatalog.IsPublicCheckoutCorrelationAvailable(correlation.Value.PlanId, correlation.Value.BillingPeriod, correlation.Value.PriceId, correlation.Value.Purpose))
            {
                return Results.NotFound();
            }

            // The conversion status is resolved at the current time, with null as the third
            // argument; a null status also yields 404.
            VellaTor.Server.PaddlePurchaseConversionStatus? freshStatus = await new VellaTor.Server.PaddleBillingStore(metadataDbPath, paddleCatalog).ResolvePurchaseConversionAsync(correlationId, DateTimeOffset.UtcNow, null);
            VellaTor.Server.PaddlePurchaseConversionStatus? status = freshStatus;
            if (status is null)
            {
                return Results.NotFound();
            }

            // A known but unfinished purchase answers 202 with state pending and no transaction
            // data.
            if (!status.Completed)
            {
                return Results.Json(new { state = "pending", environment = status.Environment }, statusCode: StatusCodes.Status202Accepted);
            }

            // A completed purchase reports its transaction id, value and currency as the store
            // returned them.
            return Results.Ok(new
            {
                state = "completed",
                environment = status.Environment,
                transactionId = status.TransactionId,
                value = status.Value,
                currency = status.Currency,
            });
        }
    }
}
