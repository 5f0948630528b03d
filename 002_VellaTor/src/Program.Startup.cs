using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using FastRsync.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Data.Sqlite;
using Npgsql;
using Sentry;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using System.Reflection;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Core.Email;
using VellaTor.Core.Auth;
using VellaTor.Core.Push;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;

using static VellaTor.Server.ServerHelpers;

options = ServerOptions.Parse(args);
// SQLite under the storage root unless a PostgreSQL connection string is set.
ServerDb.Configure(options.PostgresConnectionString);
#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
PrepareSingleFileRuntime();
// Destructive race-era repair runs before the schema/privacy migrations or another
// instance can observe the bad state.
if (options.RunAccountHealRepair)
{
    ServerPostgresDb.EnsurePostgresDatabase(options.PostgresConnectionString);
    var repairCode = await AccountHealRepairCommand.RunAsync(
        Data.ConvertSqliteToPostgres.ToPostgreSql(options.PostgresConnectionString),
        ServerDb.ProviderPostgres,
        Console.Out);
    return repairCode;
}
if (options.RunIosFontQuarantineRepair)
{
    ServerPostgresDb.EnsurePostgresDatabase(options.PostgresConnectionString);
    // Same broken server image granted both S10 files into one group before its copy eventually failed
    // (TB-2026-07-13). Run before migrations/other instances can observe or refresh that split group.
    return await NonceFontQuarantineRepairCommand.RunAsync(
        Data.ConvertSqliteToPostgres.ToPostgreSql(options.PostgresConnectionString),
        ServerDb.ProviderPostgres,
        Console.Out);
}
#endif // START_PENDING
storageRoot = options.StorageRoot;
Directory.CreateDirectory(storageRoot);
metadataDbPath = Path.Combine(options.StorageRoot, "meta.db");
uploadStagingRoot = Path.Combine(options.StorageRoot, "upload-staging");
Directory.CreateDirectory(uploadStagingRoot);
// The global write lease waits at most 30 s; per-folder leases read their own timeout.
locker = new WriteLockManager(TimeSpan.FromSeconds(30));

// Kept in lockstep with the client: bumping it forces an update on every device and is
// strictly a security action. Must match Core.AppIdentity.MinClientVersion.
const string MinClientVersion = "0.1.227";
lifecycleLedger = new LifecycleLedgerService(LoadOrCreateLifecycleHmacSecret(options.StorageRoot));
stagedBlobStorage = new LocalFileBlobStorage(Path.Combine(options.StorageRoot, "staged"));
stagedCapLedger = new StagedCapReservationLedger();
uploadQuotaLedger = new QuotaReservationLedger();
// Durable admission counts the in-memory holds of both ledgers too.
durableUploadReservationStore = new DurableUploadReservationStore(
    metadataDbPath, null, uploadQuotaLedger.ReservedBytes, () => stagedCapLedger.ReservedBytes);
releaseCatalog = new ReleaseCatalog(options.StorageRoot);
operationOutcomeStore = new VellaTor.Server.Diagnostics.OperationOutcomeStore(metadataDbPath);
// Billing stays unconfigured (no Paddle calls) unless its VELLATOR_PADDLE_* settings are set.
paddleCatalog = PaddleCatalog.FromEnvironment();
paddleEnvironment = Environment.GetEnvironmentVariable("VELLATOR_PADDLE_ENVIRONMENT")?.Trim();
paddleApiKey = Environment.GetEnvironmentVariable("VELLATOR_PADDLE_API_KEY")?.Trim();
paddleWebhookSecret = Environment.GetEnvironmentVariable("VELLATOR_PADDLE_WEBHOOK_SECRET")?.Trim();
paddleHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30), BaseAddress = PaddleApiBaseAddress(options) };
paddleWebhookSources = new PaddleWebhookSourceAllowlist(
    paddleHttpClient,
    paddleEnvironment,
    Environment.GetEnvironmentVariable(PaddleWebhookSourceAllowlist.ModeEnvironmentVariable),
    ipsUrlOverride: Environment.GetEnvironmentVariable(PaddleWebhookSourceAllowlist.IpsUrlOverrideEnvironmentVariable));
// Every migration runs before the first request: SQLite under the storage root, or PostgreSQL.
await InitializeDatabaseAsync(metadataDbPath, paddleCatalog);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
// Concurrent /upload-batch requests are capped at the processor count clamped to 2..16; the byte
// budget below uses the same factor.
var uploadBatchActiveRequests = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount, 2, 16));
var uploadBatchWaitingRequests = 0;
var uploadBatchRequestByteBudget = new WeightedResourceBudget(52428800L * Math.Clamp(Environment.ProcessorCount, 2, 16));

builder.Host.UseSerilog((_, services, loggerConfiguration) =>
{
    loggerConfiguration
        .MinimumLevel.Information()
        .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
        .Enrich.FromLogContext()
        .Enrich.WithProperty("service", "vellator-server")
        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
    // The Loki sink is added only when a URL is configured; console logging is always on.
    if (!string.IsNullOrWhiteSpace(options.LokiUrl))
    {
        loggerConfiguration.WriteTo.GrafanaLoki(
            options.LokiUrl,
            new[]
            {
                new LokiLabel { Key = "app", Value = "vellator-server" },
                new LokiLabel { Key = "env", Value = options.EnvironmentName }
            });
    }
});


// Kestrel's body limit and the multipart form limit are set to the same MaxUploadBytes so neither
// one cuts a request off before the other would.
builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = options.MaxUploadBytes);
builder.Services.AddRateLimiter(rateLimiter =>
{
    rateLimiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    rateLimiter.OnRejected = async (context, token) =>
    {
        // Use the limiter's retry hint rounded up to whole seconds, or 30 seconds when the lease
        // carries none; the next line raises any zero or negative value to 1.
        var retryAfter = context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var rp)
            ? (int)Math.Ceiling(rp.TotalSeconds)
            : 30;
        if (retryAfter < 1) retryAfter = 1;
        var response = context.HttpContext.Response;
        // Once the response has started, status and headers can no longer be set, so a rejection
        // is not written at all.
        if (!response.HasStarted)
        {
            response.StatusCode = StatusCodes.Status429TooManyRequests;
            response.Headers.RetryAfter = retryAfter.ToString(CultureInfo.InvariantCulture);
            // Contact-clipboard paths carry the {"rate_limited": true}
            // shape the device client parses; every other route keeps
            // the structured retryAfterSeconds rejection.
            if (ContactClipboardEndpoints.IsRoute(context.HttpContext.Request.Path))
            {
                await response.WriteAsJsonAsync(
                    new { rate_limited = true },
                    token);
            }
            else
            {
                response.ContentType = "application/json";
                await response.WriteAsync($$"""{"error":"rate_limited","retryAfterSeconds":{{retryAfter}}}""", token);
            }
        }
    };
    // The global limit is at least 1 per minute even when RequestsPerMinute is zero or negative. A
    // per-address ceiling applies only when VELLATOR_ADDRESS_RATE_LIMIT_RPM parses as an integer;
    // otherwise null goes in.
    rateLimiter.GlobalLimiter = GlobalRateLimiting.Create(
        Math.Max(1, options.RequestsPerMinute),
        options.RateLimitQueue,
        GlobalRateLimiting.PerAddressCeiling(
            options.RequestsPerMinute, int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_ADDRESS_RATE_LIMIT_RPM"), out var addressRateLimit) ? addressRateLimit : null),
        context => BuildGlobalRateLimitKey(context),
        context => GetRateLimitClientIp(context));
    // Non-numeric, zero or negative environment values fall back to the default, here 3000 per
    // client address per minute.
    var publicLookupPermit = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_PUBLIC_LOOKUP_PERMIT"), out var configuredLookupPermit) && configuredLookupPermit > 0
        ? configuredLookupPermit
        : 3000;
    // Every named policy below uses its own fixed window with QueueLimit 0, so a request over the
    // limit is rejected at once and never waits.
    rateLimiter.AddPolicy("public-lookup", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = publicLookupPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var deviceChallengePermit = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_DEVICE_CHALLENGE_PERMIT"), out var configuredChallengePermit) && configuredChallengePermit > 0
        ? configuredChallengePermit
        : 30;
    rateLimiter.AddPolicy("device-challenge", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = deviceChallengePermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    rateLimiter.AddPolicy("invite-consume", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 5,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var emailVerifyPermit = EnvPermit("VELLATOR_OTP_VERIFY_PERMIT", 10);
    var emailStartPermit = EnvPermit("VELLATOR_OTP_START_PERMIT", 5);
    rateLimiter.AddPolicy("email-verify", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = emailVerifyPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    rateLimiter.AddPolicy("email-start", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = emailStartPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var checkoutConversionPermit = EnvPermit("VELLATOR_CHECKOUT_CONVERSION_PERMIT", 30);
    rateLimiter.AddPolicy("checkout-conversion", context =>
    {
        // Prefixing the key with the policy name keeps this partition apart from other policies
        // keyed by the same client address.
        var key = $"checkout-conversion:{GetRateLimitClientIp(context)}";
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = checkoutConversionPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    rateLimiter.AddPolicy("invite-create", context =>
    {
        // Unlike the policies around it, invite creation is keyed by the global rate-limit key
        // rather than by client address alone.
        var key = BuildGlobalRateLimitKey(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 10,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    rateLimiter.AddPolicy("contact-form", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 3,
            Window = TimeSpan.FromMinutes(10),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    rateLimiter.AddPolicy("waitlist", context =>
    {
        var key = GetRateLimitClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 5,
            Window = TimeSpan.FromMinutes(10),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var funnelPermit = EnvPermit("VELLATOR_FUNNEL_PERMIT", 60);
    rateLimiter.AddPolicy("funnel", context =>
    {
        var key = $"funnel:{GetRateLimitClientIp(context)}";
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = funnelPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var paddleWebhookPermit = EnvPermit("VELLATOR_PADDLE_WEBHOOK_PERMIT", 60);
    rateLimiter.AddPolicy($"paddle-webhook", context =>
    {
        var key = $"paddle-webhook:{GetRateLimitClientIp(context)}";
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = paddleWebhookPermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    var anonCreatePermit = EnvPermit("VELLATOR_ANON_CREATE_PERMIT", 5);
    rateLimiter.AddPolicy("auth-anonymous", context =>
    {
        var key = $"anon:{GetRateLimitClientIp(context)}";
        return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = anonCreatePermit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    // One window per credential for the routes that name it (/changelog/ack).
    AddPerIdentityRateLimitPolicy(rateLimiter);
});

builder.WebHost.ConfigureKestrel(kestrel =>
{
    // This caps every request body, uploads included, at MaxUploadBytes.
    kestrel.Limits.MaxRequestBodySize = options.MaxUploadBytes;
    // The minimum body rate is clamped to 1..1024 bytes/s and its grace period to 1..300 s, so a
    // zero or negative option cannot disable the check or make it absurdly strict.
    kestrel.Limits.MinRequestBodyDataRate = new MinDataRate(
        bytesPerSecond: Math.Clamp(options.MinRequestBodyBytesPerSecond, 1, 1024),
        gracePeriod: TimeSpan.FromSeconds(Math.Clamp(options.MinRequestBodyGracePeriodSeconds, 1, 300)));
});

app = builder.Build();
// The write lock's long-hold watchdog names a holder kept past the lease wait (30 s), every 10 s.
_ = locker.RunLongHoldWatchdogAsync(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), app.Lifetime.ApplicationStopping);
operationOutcomeMonitor = new VellaTor.Server.Diagnostics.OperationOutcomeMonitor(operationOutcomeStore, app.Logger);
// Resolved ONCE at startup: the operator can enable this only for a deliberate
// qualification; it pins on startup warnings no client should ever rely on (TB-2026-08-02).
// Do NOT re-read the env var per request — that would let a restart-free env change silently
// flip the policy mid-run.
var OtpEchoEnabled = options.OtpEchoForQualification;
// Without an SMTP server every message, sign-in codes included, goes to the log.
emailSender = options.SmtpConfigured
    ? new SmtpEmailSender(options.SmtpHost!, options.SmtpPort, options.SmtpUser, options.SmtpPassword, options.SmtpFrom!, enableSsl: options.SmtpTls)
    : new LogEmailSender(line => app.Logger.LogInformation("{EmailLine}", line));
#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
var emailSender = new SmtpEmailSender(
    new SmtpCredentials(options.SmtpHost, options.SmtpPort, options.SmtpUser, options.SmtpPassword, options.SmtpFrom),
    baseUrl: options.JoinBaseUrl);
// Leak a redacted, reason-coded signal when SMTP is dead so we never ship blind again.
EmailTelemetry.Install(emailSender, (reason, exception) => Telemetry.CaptureNotice(
    $"SMTP delivery failed: {reason}" + (exception?.Message is { } m ? $" ({m})" : string.Empty),
    "server-smtp",
    new[] { $"smtp-{reason}" }));
// The SMTP probe is not awaited, so startup does not wait on the mail server.
_ = emailSender.ProbeAsync();
#endif // START_PENDING
deviceKeyChallenges = new DeviceKeyChallengeStore();
#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
// Reads the release quota, credentials and host from the environment.
var contactClipboardRelayDomain = ContactClipboardRelayConfig.FromEnvironment().EffectiveDomain;
// Pruned here — the only periodic loop this host already runs — so the single-use
// clipboard ledger stops accumulating one row per paste. Fail-safe by design: a
// lost row only ever fails closed (TB-2026-11-27 §12).
var clipboardAuthorityLoop = new ContactClipboardAuthorityPruneLoop(
    ContactClipboardAuthorityStore.DbPath(options.StorageRoot),
    ContactClipboardAuthorityPruneLoop.AppDataContext(options.StorageRoot),
    app.Logger);
// Fire-and-forget: the prune loop ends when the application starts stopping.
_ = clipboardAuthorityLoop.RunAsync(app.Lifetime.ApplicationStopping);
var pushRegistration = Devices.LiteDeviceStore.CreatePushSender(options.StorageRoot);
var pushSender = pushRegistration.Sender;
// A missing push configuration is logged but does not stop startup. The sender is still passed on.
if (pushRegistration.ConfigurationError is not null)
{
    app.Logger.LogWarning("Push sender unavailable: {Error}", pushRegistration.ConfigurationError);
}
#endif // START_PENDING
// Push stays off unless a push sender is configured: wake pushes go to the log.
pushSender = new LogPushSender(line => app.Logger.LogInformation("{PushLine}", line));

app.Use(async (ctx, next) =>
{
    // Clipboard transfer responses carry a one-time-use body token, so they must never
    // be stored (TB-2026-11-27 A5). The client sets the same policy on its side.
    var path = ctx.Request.Path;
    // StartsWithSegments matches whole segments, so "/paste" and "/paste/x" match but "/pasted"
    // does not.
    var isClipboardPath =
        path.StartsWithSegments("/paste", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/contact/clipboard", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/contact/paste", StringComparison.OrdinalIgnoreCase);
    var headers = ctx.Response.Headers;
    // ENABLED by default (iron floor #8: audit 2026-12-02 §3 — we ship nothing). Previously opt-in
    // via an operator header; the server sets MAGIC_FOLDER_HSTS=1 in its systemd env (defence in
    // depth), so this default flip is what protects every fresh deploy and every installer even when
    // that env line is missing. Re-deployed from the same config that carries the line above.
    var hsts = Environment.GetEnvironmentVariable("MAGIC_FOLDER_HSTS");
    // HSTS is on unless the variable is exactly "0" or "false" (any case). An unset variable or
    // any other value enables it, and the variable is read on every request.
    if (!(string.Equals(hsts, "0", StringComparison.OrdinalIgnoreCase)
          || string.Equals(hsts, "false", StringComparison.OrdinalIgnoreCase)))
    {
        headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
    }

    // Hardening: block legacy XSS reflection and stop the browser sniffing a
    // response's MIME type (defence-in-depth for the web shell surface).
    headers["X-Content-Type-Options"] = "nosniff";
    headers["X-XSS-Protection"] = "1; mode=block";
    headers["Referrer-Policy"] = "no-referrer";
    if (isClipboardPath)
    {
        headers["Cache-Control"] = "no-store";
        headers["Pragma"] = "no-cache";
    }

    // Cloudflare supplies a second trusted copy for web telemetry: the Worker forwards
    // CF-Connecting-IP to matching edge requests. Keep this application-level overwrite,
    // honoured only when the TCP peer is the local proxy (the same loopback proxy set that
    // UseForwardedHeaders accepts by default); the generic forwarded-header allowlist
    // remains Cloudflare-range-only.
    var edgeClientIp = ctx.Request.Headers["CF-Connecting-IP"].ToString().Trim();
    var peerAddress = ctx.Connection.RemoteIpAddress;
    var peerIsLocalProxy = peerAddress is not null
        && System.Net.IPAddress.IsLoopback(peerAddress.IsIPv4MappedToIPv6 ? peerAddress.MapToIPv4() : peerAddress);
    // The edge header is used only if it parses as an IP address. Anything else leaves the
    // resolver to use the peer or forwarded address.
#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
    if (peerIsLocalProxy && System.Net.IPAddress.TryParse(edgeClientIp, out _))
    {
        ctx.Items[ClientIpAddressResolver.PrincipalItemKey] = edgeClientIp;
    }
#endif // START_PENDING

    await next();
});

// Behind Cloudflare/nginx, the peer is a proxy: per-IP limits and logs then see only
// the proxy unless the forwarded client IP is restored (TB-2026-11-27 A2/M5 — the
// client already sends X-Forwarded-For). The proxies are allowlisted so the header
// cannot be forged by direct peers; everything is itemised in DEPLOYMENT.md.
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders =
        ForwardedHeaders.XForwardedFor
        | ForwardedHeaders.XForwardedProto
        | ForwardedHeaders.XForwardedHost
});
app.UseWebSockets(new WebSocketOptions
{
    KeepAliveInterval = TimeSpan.FromSeconds(20)
});

// Single source of truth for protocol / schema versioning. The constants asserted
// stability of older clients; we now report the project version (which the build
// pipeline stamps from CHANGELOG.md) and keep the protocol version as an explicit,
// separately-bumped integer.
app.UseRateLimiter();
// The correlation id first, so the access log, the upload and auth lines and the write lock's
// holder read it; then Program.ApiEndpoints's per-route body limits, access log, client floor gate and
// connection count.
app.UseCorrelationId();
RegisterApiEndpoints(app, options, releaseCatalog, activeConnections);

app.Use(async (context, next) =>
{
    // Only requests to /upload-batch, matched without regard to case, go through the slot and byte
    // limits below; all other paths pass straight through.
    if (!string.Equals(context.Request.Path.Value, "/upload-batch", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }

    // Try a slot without waiting first, so the waiting counter counts only requests that actually
    // have to queue for a batch-upload slot.
    var acquired = uploadBatchActiveRequests.Wait(0);
    if (!acquired)
    {
        var waiting = Interlocked.Increment(ref uploadBatchWaitingRequests);
        // At most 64 requests may queue for a slot at once; the 65th and later get an immediate
        // 429 with a one-second retry instead of holding a connection open.
        if (waiting > 64)
        {
            // Undo the increment before rejecting so a rejected request never counts toward later
            // waiting totals.
            Interlocked.Decrement(ref uploadBatchWaitingRequests);
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.Headers.RetryAfter = "1";
            await context.Response.WriteAsJsonAsync(new { error = "server_busy", retryAfterSeconds = 1 });
            return;
        }
        try
        {
            await uploadBatchActiveRequests.WaitAsync(context.RequestAborted);
            acquired = true;
        }
        finally
        {
            // Runs whether WaitAsync succeeded or was cancelled by the client aborting, so the
            // waiting count always returns to its earlier value.
            Interlocked.Decrement(ref uploadBatchWaitingRequests);
        }
    }

    WeightedResourceBudget.Lease requestBytesLease;
    try
    {
        // Each request reserves its declared size, clamped to 1..50 MiB (52428800 bytes); a
        // request with no Content-Length reserves the full 50 MiB. Zero is raised to 1 so every
        // lease has weight.
        var requestBytes = Math.Clamp(
            context.Request.ContentLength ?? 52428800L,
            1L,
            52428800L);
        // The total byte budget is 50 MiB times the slot count (2 to 16), so with 8 processors at
        // most 400 MiB of batch uploads are reserved at once.
        requestBytesLease = await uploadBatchRequestByteBudget.AcquireAsync(
            requestBytes,
            context.RequestAborted);
    }
    catch
    {
        if (acquired)
        {
            uploadBatchActiveRequests.Release();
        }
        throw;
    }
    try
    {
        await next();
    }
    finally
    {
        // The byte lease is released before the slot so a queued request that gets the slot can
        // also find its bytes free.
        requestBytesLease.Dispose();
        if (acquired)
        {
            uploadBatchActiveRequests.Release();
        }
    }
});

// Release parked long-polls the moment the host is told to stop.
app.Lifetime.ApplicationStopping.Register(() =>
{
    // Parked long-polls are released as soon as stopping begins, so shutdown does not wait for
    // their timeouts.
    var released = FolderChangeFeed.DrainForShutdown();
    app.Logger.LogInformation(
        "Shutdown: released {Released} parked /changes/wait and /clipboard/latest long-poll(s) " +
        "so the stop does not wait them out",
        released);
});

#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
const int CurrentBackendProtocolVersion = 7;
var assemblyVersion = BuildInfo.Version;
// One canonical schema version, sourced from the underlying DB engine meta key
// (the server is SQLite-backed, so this is source engine = sqlite). Every consumer
// — UI, migrations, health — must read it from the database, never hardcode a literal.
const int CurrentSchemaVersion = ServerDb.CurrentSchemaVersion;
const string CurrentSchemaMigration = ServerDb.CurrentSchemaMigration;
// The schema check runs before any endpoint is mapped or served.
PrepareStorageSchemaWhenNeeded();

var integrationMetadata = ServerIntegrations.Discover();
AssertNoDuplicateRouteRegistrations();
var emailOtpAttemptLimiter = new EmailOtpAttemptLimiter(options.EmailOtpMaxFailedAttempts);
var contactJoinLimiter = new ContactJoinAttemptLimiter(options.ContactJoinMaxFailedAttempts);
var traffic = new Traffic.TrafficAccountingService(options.StorageRoot, options.PublicBaseUrl, () => locker);
// Completed 16 GB accounting: S3 totals enter as inventory rows, bulk wire usage
// and integrity verification enter as immutable ledger rows.
var realtime = new Realtime.RealtimeMessageService(() => locker, new Realtime.RealtimeServiceOptions(
    MaxFrameBytes: options.MaxRealtimeFrameBytes,
    RecordTrafficActivity: (userId, deviceId, trafficType, bytesIn, bytesOut, folderId) =>
    {
        traffic.RecordAcceptedActivity(
            userId,
            deviceId,
            trafficType,
            bytesIn,
            bytesOut,
            folderId);
    }));
var pendingContactJoins = new PendingContactJoinStore();

app.Use(async (context, next) =>
{
    // Realtime is a long-lived V2 request/frame stream, not an HTTP request. Stamp its WebSocket
    // route as the streaming path and exempt it from the HTTP request duration budget (see
    // SentryRequestDurationEnvelopeHandler) so an idle tunnel is not reported as a slow request.
    if (context.Request.Path.Equals("/v2/realtime", StringComparison.OrdinalIgnoreCase)
        && context.WebSockets.IsWebSocketRequest)
    {
        SentryRequestDurationEnvelopeHandler.MarkStreamingRequest(context);
    }

    // Do NOT trust an inbound X-MagicFolder-Client-Id (TB-2026-11-27 A10): it defaulted to
    // 127.0.0.1, which a proxying destination can contain and the duplicate-client poison
    // defence keys on. Always assign a fresh in-process id per accepted connection.
    context.Items["MagicFolder.ClientConnectionId"] =
        $"conn-{Random.Shared.Next(100000, 999999)}-{Environment.ProcessId}";
    await next();
});

// Rate-limit the public auth surface per client IP (fixed-window token buckets). Generous
// enough not to affect the joiner's small auth-window polling, but stops password
// guessing and account enumeration. Finished in P2:
//   · the limiter partitions on ClientIpAddressResolver — the genuine TCP peer, or the forwarded
//     header ONLY when that peer is in MAGICFOLDER_TRUSTED_PROXIES. On the documented
//     Cloudflare+nginx deploy, Program.cs's UseForwardedHeaders already restores the real client IP
//     (single-rightmost hop, so a client-supplied leftmost XFF is ignored); the resolver is
//     defence-in-depth and FAIL-CLOSED when the trust list is unset (TB-2026-07-12, closes TB-2026-07-08).
//   · a 429 carries a numeric Retry-After (no randomness needed — backoff is deterministic in the store).
const int AuthGeneralPermitLimit = 12;
var metadataRoot = options.StorageRoot;
var intakeRoot = Path.Combine(options.StorageRoot, "intake");
Directory.CreateDirectory(intakeRoot);
var accountInventory = new TrafficAccountInventory(
    options.StorageRoot,
    options.PublicBaseUrl,
    () => locker,
    new PersistedP2pMailbox(options.StorageRoot));
var p2pHandoffs = new PersistedP2pHandoffStore(options.StorageRoot);
var resetRoot = Path.Combine(options.StorageRoot, "reset");
var tombstones = new TombstoneStore();
// C6: relay-level resolutions live in SQLite server_settings (ServerConflictSettings) now,
// not in per-user conflicts/settings.json files. A pre-existing file, if any, is ignored —
// there are no production server deployments yet (per C4f/A2 discovery).
// Route-level request failures are useful production telemetry even when Sentry's
// global AddSentry hook only receives exceptions that escape middleware.
app.Use(async (context, next) =>
{
    using var spanScope = Telemetry.BeginSpanScope();
    var timestamp = DateTimeOffset.UtcNow;
    var method = context.Request.Method;
    var requestPath = SensitiveDataSanitizer.SanitizeRoute(context.Request.Path);
    var breadcrumb = Telemetry.StartHttp(method, requestPath, timestamp);
    Exception? observedException = null;
    var recordWindowOperation = false;
    try
    {
        var window = RelayWindowClassifier.Classify(method, context.Request.Path.Value);
        var budget = window is null ? null : options.RelayOperationBudgets?.For(window);
        recordWindowOperation = context.Response.HasStarted || context.Response.StatusCode is < 200 or >= 400;
        if (budget is null)
        {
            await next();
            return;
        }

        var outcome = await RelayOperationBudget.ExecuteAsync(() => next(), budget.TimeoutMs, context.RequestAborted);
        // A timed-out operation is never reported as success. Before the response starts it
        // becomes a 503 problem; after that the connection is aborted.
        if (outcome.TimedOut)
        {
            if (context.Response.HasStarted)
            {
                // Already-committed mutations cannot be made retryable by converting the transport
                // to 503. Abort so no 2xx marks partially-applied input as durably delivered.
                context.Abort();
            }
            else
            {
                await Results.Problem(
                    "Relay request exceeded its operation duration budget.",
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "Relay operation budget exceeded",
                    type: "https://relay.example/problems/operation-budget-exceeded",
                    extensions: new Dictionary<string, object?> { ["operationClass"] = window })
                    .ExecuteAsync(context);
            }

            // Returning here, not throwing, still runs the finally block below, so the timeout is
            // recorded with the status that was sent.
            return;
        }
    }
    catch (OperationCanceledException exception) when (context.RequestAborted.IsCancellationRequested)
    {
        observedException = exception;
        recordWindowOperation = false;
        throw;
    }
    catch (Exception exception)
    {
        observedException = exception;
        recordWindowOperation = true;
        var captured = Telemetry.CaptureError($"Http {method} {requestPath}", exception);
        // The incident header is added only when Sentry actually returned an event id.
        if (captured != SentryId.Empty)
        {
            context.Response.Headers["X-Magic-Folder-Incident-Id"] = captured.ToString("N");
        }

        throw;
    }
    finally
    {
        // Any exception is recorded as a processing failure whatever status code the response
        // carries.
        var recordedOutcome = observedException is null
            ? OperationOutcome.FromStatus(context.Response.StatusCode)
            : OperationOutcome.ProcessingFailure;
        if (recordWindowOperation)
        {
            RelayOperationPressure.Record(recordedOutcome);
        }

        var telemetryTimestamp = DateTimeOffset.UtcNow;
        // Clamped at zero so a backwards clock step cannot produce a negative duration.
        var durationMs = Math.Max(0L, (long)(telemetryTimestamp - timestamp).TotalMilliseconds);
        Telemetry.FinishHttp(
            breadcrumb,
            method,
            requestPath,
            context.Response.StatusCode,
            isError: observedException is not null || context.Response.StatusCode >= StatusCodes.Status500InternalServerError,
            observedException,
            timestamp: telemetryTimestamp,
            durationMs: durationMs);
    }
});

// Idle-tunnel handoffs are periodic in-process processing work. The host awaits this
// service only after Kestrel stops; if the hosted-service stop budget is hit, the
// explicit fallback below still persists a final handoff batch.
var p2pHandoffCleanup = new P2pHandoffCleanupService(
    p2pHandoffs,
    TimeSpan.FromSeconds(options.P2pHandoffCleanupIntervalSeconds),
    app.Logger);
// The stop request is registered before the loop starts, so shutdown reaches the loop even if it
// is still starting.
app.Lifetime.ApplicationStopping.Register(p2pHandoffCleanup.RequestStop);
_ = p2pHandoffCleanup.RunAsync(app.Lifetime.ApplicationStopping);

app.Lifetime.ApplicationStopping.Register(() =>
{
    try
    {
        // This save runs inside ApplicationStopping. Any exception is swallowed so shutdown
        // continues.
        p2pHandoffs.ForceSaveNow();
    }
    catch
    {
        // Best effort only: the ALCB validation probe enables file states and proves
        // snapshot + immediate restart before release. Keep shutdown failures
        // diagnostically visible through PerformanceSignalHealth.
    }
});

// Read handlers (GET /devices, /files, /files/active-folders, /depot) are auth-gated but DO
// NOT participate in write_lock_manager coordination — any token-bearing client can
// call them concurrently and read the same row. /apply-delta writes through a per-folder
// `BaseWriteSavepoint.RegisterRelPath("cas:files/<rel>#<seq>", ...)`, which auto-releases
// at transaction commit/rollback, so every committed /files write is durable and visible
// to the next reader and the base-corruption failure mode of TB-2026-08-29 cannot recur.
// Bearer credentials are generated with RandomNumberGenerator; constant-time compare mitigates
// response-timing probes against non-matching token prefixes.
var apiToken = options.Token;
// 2026-12-06: a FULLY EMPTY `MAGICFOLDER_CLUSTER_TOKEN` caused a server outage that ONLY fill the shard column on
// (migrating TB-2026-12-06). `Split(':')` of an unset value left six empty segments; the loop's `Length < 2`
// continue guard then accepted the FIRST one ([""]), which made `ShardMapPreflight` serve EVERY user tokenDir ""
// — the server tried to create a bogus file per user (UnauthorizedAccessException) and never came up. Refuse an
// empty env var (a blank `=` in the service env is a config invariant, surfaced at startup as a Failed unit
// rather than a silent empty-array acceptance) and treat an unknown legacy token list as absent — see
// ClusterTokenRegistry.
var clusterTokenEnv = Environment.GetEnvironmentVariable("MAGICFOLDER_CLUSTER_TOKEN");
// An unset or blank value becomes one sentinel entry instead of being split. Splitting an empty
// string would yield [""], and an empty token would then be accepted.
var clusterTokens = string.IsNullOrWhiteSpace(clusterTokenEnv)
    ? new[] { VellaTor.Server.ClusterTokenRegistry.NoTokensConfigured }
    : clusterTokenEnv.Split(':');
var trustMarkerToken = options.TrafficMarkerToken;
// p104 rollout: 113+ (current) sends both headers; 112 still used the token
// for both. Accepting either keeps an in-flight 112 account working until it updates.
string? ResolveTrafficMarkerToken(HttpRequest request)
{
    var scoped = TrafficMarkerHeaders.Resolve(request);
    return scoped ?? request.Headers[TrafficMarkerHeaders.Token].FirstOrDefault();
}
var adminSessions = new AdminSessionStore();
var joinRoot = Path.Combine(options.StorageRoot, "join");
var contactJoinRoot = Path.Combine(options.StorageRoot, "contact-join");
Directory.CreateDirectory(joinRoot);
Directory.CreateDirectory(contactJoinRoot);
// A single-join code is exactly eight ASCII-or-Unicode decimal digits, anchored at both ends.
var singleJoinFilePattern = new Regex(@"^\d{8}$");
// Clock-free right-to-erasure state (TB-2026-12-23 §2.1F): the redacted set is fetched from
// a URL — never embedded — so adding an identity or a release never ships a new server build.
var erasure = new ErasureCoordinator(SensitiveIdentityRedactor.Default, logger: app.Logger);

void RefreshRedactedErasureIdentities(string source, bool alertWhenSetIsBroken)
{
    var outcome = erasure.RefreshDispositionErased(options.EnforcementStatusPath(), source);
    if (alertWhenSetIsBroken)
    {
        OperationalSafetyAlertingExtensions.AlertOnCriticalEnforcementRefreshAnomaly(outcome.Refresh);
    }
}

// The authoritative local copy is current on every startup BEFORE the first refresh, including
// startup after the old release-count clock would no longer have existed.
erasure.LoadCachedAuthority(options.EnforcementStatusPath(), source: "startup-cache");
RefreshRedactedErasureIdentities("startup", alertWhenSetIsBroken: true);

// Refresh the authoritative state ahead of release-count expiry (or on an operator request). This runs on its
// own background task so a brief internet outage makes no request wait on the network: clients and request
// logs use the last known state while the next scheduled attempt retries.
var statusRefreshLifetime = new CancellationTokenSource();
app.Lifetime.ApplicationStopping.Register(statusRefreshLifetime.Cancel);
async Task RefreshEnforcementStatusLoopAsync()
{
    var interval = TimeSpan.FromMinutes(options.EnforcementStatusRefreshMinutes);
    using var timer = new PeriodicTimer(interval);
    try
    {
        while (await timer.WaitForNextTickAsync(statusRefreshLifetime.Token))
        {
            // Scheduled refreshes do not raise the broken-set alert. Startup and custody-triggered
            // refreshes do.
            RefreshRedactedErasureIdentities("scheduled", alertWhenSetIsBroken: false);
        }
    }
    catch (OperationCanceledException) when (statusRefreshLifetime.IsCancellationRequested)
    {
    }
}

_ = RefreshEnforcementStatusLoopAsync();

EnforcementRuntimeStatus CurrentRuntimeStatus()
{
    erasure.Current(DateTimeOffset.UtcNow, out var authoritative);
    return new EnforcementRuntimeStatus(
        authoritative.Identities.Count,
        authoritative.DisabledReleases,
        authoritative.FetchedAtUtc,
        authoritative.RetryAfterUtc,
        authoritative.MinimumSupportedClientVersion);
}

async Task LogRejectedAdministratorLoginAsync(
    HttpRequest request,
    string? tenantId,
    string actorUserId,
    string safeReason)
{
    var now = DateTimeOffset.UtcNow;
    var clientClock = ClientClockSkewClassifier.Classify(now, ClientReportedTime(request));
    // The audit write is serialized with every other metadata write through the shared lock, and
    // the lock is released even if the write throws.
    await locker.WaitAsync();
    try
    {
        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();
        await AdminAuditLog.RecordAsync(
            connection,
            tenantId,
            actorUserId,
            "admin.login.failed",
            targetId: AdminAuditLog.NormalizeTenantId(tenantId),
            result: "failed",
            ipAddress: ClientIpAddressResolver.Resolve(request),
            metadata: new
            {
                reason = safeReason,
                server_clock_reliable = clientClock.ServerClockReliable,
                skew_seconds = clientClock.SkewSeconds,
            });
    }
    finally
    {
        locker.Release();
    }
}

void BeginAdminSession(HttpContext context, AuthenticatedAdministrator admin, string jti)
{
    // Every sign-in is a new session: the secure flag and the Path scope must follow
    // AdminSessions.SessionCookieSecure rather than lingering from an earlier transport
    // (iron floor: no plaintext admin session).
    var secureCookie = AdminSessions.SessionCookieSecure(context.Request);
    // The path is reset before the cookie is written, so the secure flag and path follow this
    // request's transport rather than an earlier sign-in.
    SetSessionPath(context, ClearedSessionPath(secureCookie));
    context.Response.Cookies.Append(
        AdminEndpointRequests.SessionCookieName,
        AdminSessions.IssueSessionToken(
            admin.TenantId,
            admin.ActorUserId,
            admin.SessionEpoch,
            adminSessions.BeginSession(jti),
            secureCookie),
        new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = secureCookie,
            IsEssential = true,
            Path = SessionCookiePath(secureCookie)
        });
}

void ClearSessionCookieCore(HttpContext context)
{
    // Expire BOTH paths unconditionally, not only the one this request arrived on: a cookie
    // carried by an older release (path "/") must not survive a re-login on the hardened
    // path.
    foreach (var path in new[] { "/", AdminSessions.SessionCookiePath })
    {
        context.Response.Cookies.Append(
            AdminEndpointRequests.SessionCookieName,
            string.Empty,
            new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = AdminSessions.SessionCookieSecure(context.Request),
                IsEssential = true,
                Path = path,
                Expires = DateTimeOffset.UnixEpoch
            });
    }
}

var administratorLoginLimiter = new AdministratorLoginLimiter();
var accountLifecycle = new AccountLifecycleService(
    options.StorageRoot,
    options.AccountLifecycleRetentionDays,
    () => locker,
    lifecycleLedger,
    accountInventory);
// `/br` account browser shell. Defined BEFORE MapAccountPersistenceEndpoints so the endpoints
// registry can hand it /devices/<userId>/sync/status (the request-driven P0 signal).
var IndexPage = LoadInlineAssetText("index.html");
var AdminEnrollmentPage = LoadInlineAssetText("bootstrap-admin-enrollment.html");
var EnrollmentErrorPage = LoadInlineAssetText("bootstrap-enrollment-error.html");
var CreateRecoveryKeyPage = LoadInlineAssetText("create-recovery-key.html");
var RecoveryAccountPage = LoadInlineAssetText("recovery-account.html");
var AppleAssociatedDomainFile = LoadEmbeddedAssetText("apple-app-site-association");

// Register per-account routes BEFORE WithStaticWebAssets(): ASP.NET route registry only knows about endpoints registered before the first
// WithStaticWebAssets(), and the static-web-assets-file-watcher.json + endpoints-for-singlefile.json manifests are locked at first call.
app.MapAccountPersistenceEndpoints(
    tombstones: tombstones,
    locker: locker,
    databasePath: metadataDbPath,
    metadataRoot: metadataRoot,
    traffic: traffic,
    accountInventory: accountInventory,
    adminTokens: options.AdminTokens,
    adminSignupAllowed: builder.Environment.IsDevelopment() && options.AdminTokens.Length == 0,
    reviewAccountEmails: options.ReviewAccountEmails,
    latestClientVersion: options.LatestClientVersion,
    clientDownloadUrl: options.ClientDownloadUrl,
    minimumSupportedClientVersion: MinClientVersion,
    intakeTemplateUrl: options.IntakeTemplateUrl,
    intakeUpdatedAt: options.IntakeUpdatedAt,
    enforcementUrl: options.EnforcementStatusUrl,
    shardCount: options.ShardCount,
    clusterTokens: clusterTokens,
    cloudInitiatedAccountChanges: options.CloudInitiatedAccountChanges,
    otpEchoForQualification: OtpEchoEnabled,
    runtimeStatusProvider: CurrentRuntimeStatus,
    operationalAlerts: OperationalSafetyAlertingExtensions.CreateDestinationReceiver(options.OperationalAlertWebhookUrl),
    marker: trustMarkerToken,
    p2pMailbox: accountInventory.P2pMailbox,
    hasMasterKeyTransfer: MasterKeyTransferMailbox.HasSubstantialEscrow,
    joinRoot: joinRoot,
    recoveryKeyOpenLimit: options.RecoveryKeyOpenLimit,
    joinBaseUrl: options.JoinBaseUrl,
    contactClipboardRelayDomain: contactClipboardRelayDomain,
    trafficTotalLimiter: new TrafficTotalLimiter(),
    rateLimitGeneralPermits: AuthGeneralPermitLimit,
    resetRoot: resetRoot,
    erasure: erasure,
    requestAdminLoginChallenge: async request => await AdminLoginEndpointHandler.ToResultAsync(
        request,
        request.HttpContext.RequestAborted),
    completeAdminLogin: async (request, loginMarker) => await CompleteAdminLoginAsync(
        request,
        loginMarker,
        request.HttpContext.RequestAborted),
    adminPage: IndexPage);

app.UseWebSockets(new WebSocketOptions
{
    KeepAliveInterval = TimeSpan.FromSeconds(20)
});

app.MapRealtimeEndpoints(
    metadataDbPath: metadataDbPath,
    locker: locker,
    realtime: realtime,
    lifecycleLedger: lifecycleLedger);

var serverApiRoutes = ServerApiRouteRegistration.RouteTable(integrationMetadata);

var serverApiVersionInfo = ServerApiRouteRegistration.ApiVersionInfo();

// Clock-independent retirement check — the v1-API analog of the documented per-version
// sunset dates in clients/INTEGRATION_API_LIFECYCLE.md. A dated header would itself stop
// reflecting reality exactly once, on the day it stopped being maintained.
(string Version, string RetirementPolicy) RetirementHeaders(string? path)
    => ServerApiRouteRegistration.RetirementHeaders(path);

app.MapPersistedServerEndpoints(
    metadataDbPath: metadataDbPath,
    lifecycleLedger: lifecycleLedger,
    contactJoinLimiter: contactJoinLimiter,
    pendingContactJoins: pendingContactJoins,
    deviceKeyChallenges: deviceKeyChallenges,
    otpEchoForQualification: OtpEchoEnabled,
    emailSender: emailSender,
    pushSender: pushSender,
    emailOtpAttemptLimiter: emailOtpAttemptLimiter,
    options: options,
    locker: locker,
    admin: new AdministratorEndpointBinding(String.Empty, String.Empty, 0, String.Empty, String.Empty),
    minClientVersion: MinClientVersion,
    traffic: traffic,
    accountInventory: accountInventory,
    erasure: erasure,
    adminLoginLimiter: administratorLoginLimiter,
    clearSessionCookie: ClearSessionCookieCore,
    distinctSyncEntryCount: FolderDistinctEntryCount,
    indexPage: IndexPage);

app.MapAdministratorEndpoints(new AdministratorEndpointRegistration(
    ServerRole: options.ServerRole == ServerRole.Worker ? "worker" : "primary",
    ShardIndex: options.ShardIndex,
    WorkerControlSecret: options.WorkerControlSecret,
    WorkerPeers: options.WorkerPeers,
    AdminCookiePath: AdminSessions.SessionCookiePath,
    DatabasePath: metadataDbPath,
    MetadataRoot: metadataRoot,
    StorageRoot: options.StorageRoot,
    DefaultSyncBudgetBytes: options.DefaultSyncBudgetBytes,
    ResolveTrafficMarkerToken: ResolveTrafficMarkerToken,
    BeginAdminSession: BeginAdminSession,
    ClearSessionCookie: ClearSessionCookieCore,
    FinishAccountDeletion: AdminUsersEndpoints.DeleteUser,
    Traffic: traffic,
    AccountInventory: accountInventory,
    AccountLifecycle: accountLifecycle,
    Integrations: integrationMetadata,
    DistinctSyncEntryCount: FolderDistinctEntryCount,
    LoginLimiter: administratorLoginLimiter));

// When the operator asks for a faster detection of an erasure notice, the server consults the
// custody set while it is acknowledging the former owner's device before a routine inventory read
// (a TTL sweep exports custody metadata but not account content).
void ObserveRoutineDeviceProof(HttpRequest httpRequest)
{
    if (erasure.RunCustodyCheck())
    {
        // A blank custody source falls back to "routine-proof" as the label.
        var source = string.IsNullOrWhiteSpace(erasure.CustodyCheckSource) ? "routine-proof" : erasure.CustodyCheckSource!;
        RefreshRedactedErasureIdentities(source, alertWhenSetIsBroken: true);
    }
}

DeviceInventoryResult ObserveRoutineDeviceInventory(HttpRequest httpRequest)
{
    // The custody check runs before proof evaluation, so the proof is judged against the refreshed
    // set.
    ObserveRoutineDeviceProof(httpRequest);
    return erasure.EvaluateProof(httpRequest);
}

static string? RoutineUserId(HttpRequest routineRequest) =>
    routineRequest.RouteValues.TryGetValue("userId", out var routineUserId) ? routineUserId?.ToString() : null;

var routineDeviceInventoryAccess = new RoutineDeviceInventoryAccess(
    metadataDbPath,
    ObserveRoutineDeviceInventory,
    erasure.OperationalMissingIdentifyingMetadataAnomalyRoute,
    RoutineUserId);

var routineDeviceState = new RoutineDeviceState(
    metadataDbPath,
    ObserveRoutineDeviceProof,
    erasure.OperationalMissingIdentifyingMetadataAnomalyRoute);

var deviceControl = new DeviceControlEndpoints(
    options.StorageRoot,
    metadataDbPath,
    routineDeviceInventoryAccess,
    routineDeviceState,
    lifecycleLedger,
    pushSender,
    accountInventory,
    locker,
    options.JoinBaseUrl);

deviceControl.MapAccountRoutes(app);
deviceControl.MapPreAccountRoutes(app);
deviceControl.MapPairRoutes(app);

#endif // START_PENDING
app.MapGet("/files", async Task<IResult> (HttpRequest request) =>
{
    var accessFailure = await ValidateApiAccessAsync(request, options.Token, metadataDbPath);
    if (accessFailure is not null)
    {
        return accessFailure;
    }

    var requestedUserId = RequestedUserId(request);
    var files = await LoadFileRecordsAsync(metadataDbPath, requestedUserId, GetFolderId(request));
    // File records are sorted by relative path ignoring case.
    return Results.Ok(files.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase));
});

app.MapPost("/devices/register", async Task<IResult> (HttpRequest request, DeviceRegistrationRequest payload) =>
{
    AuthAccessValidation? bearerSession = null;
    var bearerToken = ExtractBearerToken(request);
    if (!string.IsNullOrWhiteSpace(bearerToken))
    {
        bearerSession = await ValidateSessionAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
        if (bearerSession is null)
        {
            return Results.Unauthorized();
        }

        if (bearerSession.DeviceRevoked)
        {
            return DeviceRevokedResult(bearerSession.DeviceId);
        }
    }
    else if (!IsApiTokenAuthorized(request, options.Token))
    {
        return Results.Unauthorized();
    }

    var bindingDeviceId = payload.DeviceId?.Trim() ?? string.Empty;
    // The owner lookup is skipped for an empty device id. Decide then sees no existing owner and
    // the payload validation below reports the missing id.
    var existingOwner = string.IsNullOrEmpty(bindingDeviceId)
        ? null
        : await FindDeviceOwnerAsync(metadataDbPath, bindingDeviceId);
    var binding = DeviceRegistrationBinding.Decide(bearerSession?.UserId, payload.UserId, existingOwner);
    if (binding.Outcome == DeviceRegistrationBinding.Outcome.UserIdRequired)
    {
        return Results.BadRequest("A userId is required (via a bearer session or the request body).");
    }

    if (binding.Outcome is DeviceRegistrationBinding.Outcome.PrincipalMismatch
        or DeviceRegistrationBinding.Outcome.DeviceOwnedByOtherAccount)
    {
        var refusal = binding.Outcome == DeviceRegistrationBinding.Outcome.PrincipalMismatch
            ? "principal_mismatch"
            : "device_owned_by_other_account";
        Log.Warning(
            "Lifecycle: {Event} {DeviceId} {Status} authUser={AuthUser} bodyUser={BodyUser} owner={Owner}",
            "device_register",
            bindingDeviceId,
            "refused_" + refusal,
            bearerSession?.UserId ?? "(none)",
            payload.UserId ?? "(none)",
            existingOwner ?? "(new)");
        Telemetry.CaptureNotice(
            "/devices/register refused: " + refusal + " — a caller tried to bind a device to an account it did not prove ownership of.",
            "server-auth",
            new[] { "devices-register-" + refusal });
        return Results.Problem(
            binding.Outcome == DeviceRegistrationBinding.Outcome.PrincipalMismatch
                ? "The request tried to register a device under a different account than the authenticated one."
                : "This device already belongs to another account. Re-pair it via an invite instead.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Registration not permitted",
            extensions: new Dictionary<string, object?> { ["reasonCode"] = refusal });
    }

    var userId = binding.EffectiveUserId;
    // The body's userId is replaced by the decided one, so validation and the upsert never use a
    // caller-supplied id that lost the binding decision.
    var effectivePayload = payload with { UserId = userId };
    var validationError = DeviceAuthContracts.ValidateRegistration(effectivePayload);
    if (validationError is not null)
    {
        return Results.BadRequest(validationError);
    }

    var user = await LoadUserAsync(metadataDbPath, userId);
    if (user is null)
    {
        return Results.Problem(
            "The specified user ID does not exist. Register via the invite flow first.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Unknown user",
            extensions: new Dictionary<string, object?> { ["reasonCode"] = "unknown_user_id" });
    }

    var nowUtc = DateTimeOffset.UtcNow;
    var deviceId = effectivePayload.DeviceId.Trim();
    await using var registrationConnection = ServerDb.Create(metadataDbPath);
    await registrationConnection.OpenAsync(request.HttpContext.RequestAborted);
    // With SQLite, a non-deferred transaction takes the write lock at BEGIN. The reads below and
    // the upsert therefore run against one state instead of failing later on a lock upgrade. Other
    // providers use the default transaction.
    await using var registrationTransaction = registrationConnection is SqliteConnection sqliteConnection
        ? sqliteConnection.BeginTransaction(deferred: false)
        : await registrationConnection.BeginTransactionAsync(request.HttpContext.RequestAborted);

    // The account authority lock is taken before any ownership or key-state read, so two
    // registrations for the same account serialize here. A failed lock refuses the request.
    if (!await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
            registrationConnection,
            registrationTransaction,
            new[] { userId },
            request.HttpContext.RequestAborted))
    {
        return Results.Unauthorized();
    }

    // The bearer session is checked again under the transaction. The first validation ran before
    // the lock, and the session may have been revoked in between.
    if (bearerSession is not null
        && !await IsBearerSessionCurrentAsync(request, registrationConnection, registrationTransaction, bearerSession))
    {
        return Results.Unauthorized();
    }

    var (deviceRowExists, deviceHasE2eKey) = await ReadDeviceKeyStateAsync(
        registrationConnection,
        registrationTransaction,
        deviceId);
    // A pending join only counts for a bearer session naming a device other than its own that has
    // no row yet. Registration without a bearer never takes this path.
    var pendingJoinRequested = bearerSession is not null
        && !deviceRowExists
        && !string.Equals(bearerSession.DeviceId, deviceId, StringComparison.Ordinal)
        && await HasPendingJoinForDeviceAsync(registrationConnection, registrationTransaction, userId, deviceId);
    var identity = DeviceRegistrationIdentity.Decide(
        bearerSession?.DeviceId,
        deviceId,
        deviceRowExists,
        deviceHasE2eKey,
        pendingJoinRequested);
    if (identity != DeviceRegistrationIdentity.Outcome.Allowed)
    {
        var mismatch = identity == DeviceRegistrationIdentity.Outcome.DeviceIdMismatch;
        var pendingJoin = identity == DeviceRegistrationIdentity.Outcome.PendingJoin;
        var reasonCode = mismatch ? "device_id_mismatch" : pendingJoin ? "device_id_pending_join" : "device_already_keyed";
        await registrationTransaction.RollbackAsync(request.HttpContext.RequestAborted);
        Log.Warning(
            "Lifecycle: {Event} {DeviceId} {Status} {UserId} bearerDevice={BearerDevice}",
            "device_register",
            deviceId,
            "refused_" + reasonCode,
            userId,
            bearerSession?.DeviceId ?? "(admin)");
        Telemetry.CaptureNotice(
            "/devices/register refused: " + reasonCode + " — a caller named a device id it does not hold.",
            "server-auth",
            new[] { "devices-register-" + reasonCode });
        return Results.Problem(
            mismatch
                ? "A device session can only register its own device or a new one."
                : pendingJoin
                    ? "This device id is waiting for approval on your account. Approve or deny that request instead."
                    : "This device is already set up. Sign in on it to reconnect.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Registration not permitted",
            extensions: new Dictionary<string, object?> { ["reasonCode"] = reasonCode });
    }

    var deviceRevoked = await IsDeviceRevokedAsync(registrationConnection, registrationTransaction, deviceId);
    // The second argument is always false here, so a revoked device id is refused rather than
    // re-registered.
    if (DeviceRegistrationGuard.Decide(deviceRevoked, false) == DeviceRegistrationGuard.Outcome.RefuseRevokedWithoutOwner)
    {
        Log.Warning(
            "Lifecycle: {Event} {DeviceId} {Status} {UserId}",
            "device_register",
            deviceId,
            "refused_revoked_no_owner",
            userId);
        return DeviceRevokedResult(deviceId);
    }

    var registration = await UpsertDeviceRegistrationAsync(
        registrationConnection,
        registrationTransaction,
        deviceId,
        userId,
        effectivePayload.DeviceName.Trim(),
        effectivePayload.Platform.Trim(),
        effectivePayload.PublicKey.Trim(),
        nowUtc,
        false,
        effectivePayload.E2eSupported,
        effectivePayload.E2ePublicKey,
        effectivePayload.ClipboardE2eSupported,
        effectivePayload.IsServerAgent,
        effectivePayload.FullFolderSyncSupported,
        ResolveTrafficType(request, options.TrafficMarkerToken),
        lifecycleLedger,
        ResolveClientVersion(request),
        request.HttpContext.RequestAborted);
    // Commit happens before tokens are issued, on a separate connection, so a token never refers
    // to an uncommitted registration.
    await registrationTransaction.CommitAsync(request.HttpContext.RequestAborted);

    // The access token lives 60 minutes and the refresh token 30 days, the same lifetimes as
    // anonymous sign-up.
    var sessionTokens = await IssueAuthSessionTokensAsync(
        metadataDbPath,
        registration.DeviceId,
        registration.UserId,
        nowUtc,
        TimeSpan.FromMinutes(60),
        TimeSpan.FromDays(30),
        false);
    Log.Information(
        "Lifecycle: {Event} {DeviceId} {Status} {UserId}",
        "device_registered",
        registration.DeviceId,
        "ok",
        registration.UserId);
    return Results.Ok(new DeviceRegistrationResponse(
        registration.DeviceId,
        registration.UserId,
        registration.DeviceName,
        registration.Platform,
        registration.RegisteredAtUtc.UtcDateTime.ToString("O"),
        registration.LastSeenAtUtc.UtcDateTime.ToString("O"),
        registration.RevokedAtUtc.HasValue,
        sessionTokens.AccessToken,
        sessionTokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
        sessionTokens.RefreshToken,
        sessionTokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O")));
});

app.MapPost("/auth/email/start", async Task<IResult> (EmailStartRequest payload) =>
{
    var email = EmailAuthValidation.NormalizeEmail(payload?.Email);
    var clientIntent = EmailAuthValidation.NormalizeClientIntent(payload?.ClientIntent);
    if (email is null || !EmailAuthValidation.IsValidEmail(email))
    {
        // Same answer as a real send, so the endpoint does not reveal which addresses are valid.
        return Results.Accepted(value: new { status = "sent", retryAfterSeconds = 30, authId = EmailOtp.GenerateAuthId() });
    }

    var nowUtc = DateTimeOffset.UtcNow;
    if (!string.IsNullOrWhiteSpace(options.ReviewAccountOtpCode)
        && options.ReviewAccountEmails.Contains(email, StringComparer.OrdinalIgnoreCase))
    {
        // Review accounts get the normal response but nothing is stored or sent. Their sign-in
        // relies on the configured review code instead.
        Log.Information("Lifecycle: {Event} {Status}", "email_otp_start", "review account, email skipped");
        return Results.Accepted(value: new { status = "sent", retryAfterSeconds = 30, authId = EmailOtp.GenerateAuthId() });
    }

    string? codeToSend = null;
    string? authUrlToSend = null;
    string? linkSecretToSend = null;
    string responseAuthId;
    await locker.WaitAsync();
    try
    {
        var recentOtp = await GetLatestEmailOtpAsync(metadataDbPath, email, "login");
        // A repeat start within 30 seconds reuses the earlier authId and stores nothing new.
        // codeToSend stays null, so this request neither echoes a code nor sends another email.
        if (recentOtp is not null && nowUtc - recentOtp.CreatedAtUtc < TimeSpan.FromSeconds(30))
        {
            responseAuthId = recentOtp.AuthId ?? EmailOtp.GenerateAuthId();
        }
        else
        {
            var authId = EmailOtp.GenerateAuthId();
            var linkSecret = EmailOtp.GenerateLinkSecret();
            var code = EmailOtp.DeriveCode(linkSecret);
            await StorePendingEmailOtpAsync(
                metadataDbPath,
                email,
                EmailOtp.Hash(code),
                nowUtc.AddMinutes(60),
                nowUtc,
                "login",
                authId,
                EmailOtp.HashLinkSecret(linkSecret));
            codeToSend = code;
            linkSecretToSend = linkSecret;
            var joinBase = options.JoinBaseUrl.TrimEnd('/');
            var lastSlash = joinBase.LastIndexOf('/');
            var siteBase = lastSlash > "https://".Length ? joinBase.Substring(0, lastSlash) : joinBase;
            var intentSuffix = clientIntent is null ? string.Empty : "&i=" + Uri.EscapeDataString(clientIntent);
            // The link secret and the optional intent go after '#', in the URL fragment, so a
            // browser opening the link does not send them to the server. The intent is joined with
            // "&" inside that same fragment.
            authUrlToSend = $"{siteBase}/a/{authId}#s={Uri.EscapeDataString(linkSecret)}{intentSuffix}";
            responseAuthId = authId;
        }
    }
    finally
    {
        locker.Release();
    }

    // The echo is returned only when a new code was minted in this request. The flag is read once
    // at startup, never per request.
    if (OtpEchoEnabled && codeToSend is not null)
    {
        return Results.Accepted(value: new
        {
            status = "sent",
            retryAfterSeconds = 30,
            authId = responseAuthId,
            code = codeToSend,
            linkSecret = linkSecretToSend,
            authUrl = authUrlToSend
        });
    }

    if (codeToSend is not null && authUrlToSend is not null)
    {
        var content = EmailTemplates.Otp(codeToSend, 60, authUrlToSend);
        try
        {
            // The send is not tied to the request's cancellation, so a client that disconnects
            // mid-send does not abort delivery.
            await emailSender.SendAsync(EmailMessage.For(email, content), CancellationToken.None);
            Log.Information("Lifecycle: {Event} {Status}", "email_otp_start", "sent");
        }
        catch (Exception ex)
        {
            app.Logger.LogError(ex, "Lifecycle: {Event} {Status}", "email_otp_send", "failed");
            Telemetry.CaptureError("Email OTP send failed", ex);
            await locker.WaitAsync();
            try
            {
                // The stored code is removed when delivery fails. Otherwise the client's retry
                // would land inside the 30-second reuse window above and get an authId whose email
                // never arrived.
                await ConsumeEmailOtpByAuthIdAsync(metadataDbPath, responseAuthId);
            }
            finally
            {
                locker.Release();
            }

            return ProblemResult(503, "email_delivery_failed", "The email could not be sent. Please try again.");
        }
    }

    return Results.Accepted(value: new { status = "sent", retryAfterSeconds = 30, authId = responseAuthId });
});

app.MapPost("/auth/device-challenge", IResult (DeviceKeyChallengeRequest payload) =>
{
    var deviceId = payload?.DeviceId?.Trim();
    if (!DeviceAuthContracts.IsValidDeviceId(deviceId))
    {
        return ProblemResult(400, "invalid_device", "deviceId is missing or invalid.");
    }

    var nowUtc = DateTimeOffset.UtcNow;
    // The store may evict the oldest outstanding challenges to make room. The notice is rate-gated
    // by TryTakeEvictionNotice so a flood raises one alert, not one per request.
    var challenge = deviceKeyChallenges.Issue(deviceId, nowUtc, out var evicted);
    if (evicted > 0 && deviceKeyChallenges.TryTakeEvictionNotice(nowUtc))
    {
        Telemetry.CaptureNotice(
            "Device key challenge store is full; the oldest outstanding challenges are being evicted.",
            "server-auth",
            new[] { "device-challenge-store-full" });
    }

    return Results.Ok(new DeviceKeyChallengeResponse(
        challenge.ChallengeId,
        challenge.ServerPublicKey,
        challenge.ExpiresAtUtc.UtcDateTime.ToString("O")));
});

app.MapPost("/auth/refresh", (AuthRefreshTokenRequest payload) => RefreshAuthSessionAsync(payload, metadataDbPath));

app.MapPost("/auth/email/verify", (HttpRequest request, EmailVerifyRequest payload) => VerifyEmailOtpAsync(
    request,
    payload,
    metadataDbPath,
    options,
    locker,
    deviceKeyChallenges,
    contactClipboardRelayDomain,
    lifecycleLedger,
    emailSender,
    pushSender,
    app.Logger,
    accountEligible => IsMonetizationEligible(accountEligible),
    folderId => OnFolderMembershipChanged(folderId)));

app.MapPost("/auth/anonymous", async Task<IResult> (HttpRequest request, AnonymousAuthRequest payload) =>
{
    if (payload?.Device is null)
    {
        // A missing device object is refused before any field is read.
        return ProblemResult(400, "invalid_device", "The 'device' field is required.");
    }

    var device = payload.Device;
    var deviceId = device.DeviceId?.Trim();
    var deviceName = device.DeviceName?.Trim();
    var platform = device.Platform?.Trim();
    var publicKey = device.PublicKey?.Trim();
    var trafficType = ResolveTrafficType(request, options.TrafficMarkerToken);
    var clientVersion = ResolveClientVersion(request);
    if (string.IsNullOrWhiteSpace(deviceId)
        || string.IsNullOrWhiteSpace(deviceName)
        || string.IsNullOrWhiteSpace(platform)
        || string.IsNullOrWhiteSpace(publicKey))
    {
        return ProblemResult(400, "invalid_device", "deviceId, deviceName, platform and publicKey are all required.");
    }

    var deviceIdError = DeviceAuthContracts.ValidateDeviceId(deviceId);
    if (deviceIdError is not null)
    {
        return ProblemResult(400, "invalid_device", deviceIdError + ".");
    }

    // This second check is kept after ValidateDeviceId so both the detailed message and the
    // character/length rule must pass.
    if (!DeviceAuthContracts.IsValidDeviceId(deviceId))
    {
        return ProblemResult(400, "invalid_device", "deviceId contains unsupported characters or is too long.");
    }

    var nowUtc = DateTimeOffset.UtcNow;
    var userId = Guid.NewGuid().ToString("N");
    AuthSessionTokens tokens;
    await using (var conn = ServerDb.Create(metadataDbPath))
    {
        await conn.OpenAsync();
        await using var transaction = conn is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await conn.BeginTransactionAsync();

        var insertUser = conn.CreateCommand();
        insertUser.Transaction = transaction;
        insertUser.CommandText =
            "INSERT INTO users(id, email, display_name, plan, relay_quota_bytes, created_at_utc, participant_id, traffic_type, identity_kind, monetization_eligible)\n" +
            "VALUES (@id, '', @display_name, 'free', @quota, @created_at_utc, @id, @traffic_type, 'anonymous', 1);";
        insertUser.AddParam("@id", userId);
        // The display name is "user-" plus the first 8 of the GUID's 32 hex characters, e.g.
        // "user-3f2a9c1b".
        insertUser.AddParam("@display_name", "user-" + userId.Substring(0, 8));
        insertUser.AddParam("@quota", 0L);
        insertUser.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
        insertUser.AddParam("@traffic_type", trafficType);
        await insertUser.ExecuteNonQueryAsync();

        var insertDevice = conn.CreateCommand();
        insertDevice.Transaction = transaction;
        insertDevice.CommandText =
            "INSERT INTO devices(id, user_id, name, platform, public_key, created_at_utc, last_seen_utc, revoked_at_utc, e2e_supported, e2e_public_key, clipboard_e2e_supported, traffic_type)\n" +
            "VALUES (@id, @user_id, @name, @platform, @public_key, @created_at_utc, @last_seen_utc, NULL, 0, NULL, 0, @traffic_type)\n" +
            "ON CONFLICT(id) DO NOTHING;";
        insertDevice.AddParam("@id", deviceId);
        insertDevice.AddParam("@user_id", userId);
        insertDevice.AddParam("@name", deviceName);
        insertDevice.AddParam("@platform", platform);
        insertDevice.AddParam("@public_key", publicKey);
        insertDevice.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));
        insertDevice.AddParam("@last_seen_utc", nowUtc.UtcDateTime.ToString("O"));
        insertDevice.AddParam("@traffic_type", trafficType);
        // ON CONFLICT DO NOTHING affects zero rows when the device id already exists. Rolling back
        // then also discards the user row inserted above, so an anonymous sign-up can never attach
        // a new account to an existing device id.
        if (await insertDevice.ExecuteNonQueryAsync() != 1)
        {
            await transaction.RollbackAsync();
            Telemetry.CaptureNotice(
                "/auth/anonymous refused an already registered device; existing identity requires authenticated recovery.",
                "server-auth",
                new[] { "anonymous-existing-device" });
            return Results.Unauthorized();
        }

        await lifecycleLedger.AppendInTransactionAsync(conn, transaction, new LifecycleEventInput(
            Event: "account_created",
            UserId: userId,
            DeviceId: null,
            OccurredAtUtc: nowUtc,
            Source: "server",
            Platform: platform,
            ClientVersion: clientVersion,
            TrafficType: trafficType,
            Status: "success",
            ConflictPath: null,
            ConflictSequence: null));
        await lifecycleLedger.AppendInTransactionAsync(conn, transaction, new LifecycleEventInput(
            Event: "device_added",
            UserId: userId,
            DeviceId: deviceId,
            OccurredAtUtc: nowUtc,
            Source: "server",
            Platform: platform,
            ClientVersion: clientVersion,
            TrafficType: trafficType,
            Status: "success",
            ConflictPath: null,
            ConflictSequence: null));
        // Tokens are issued inside the same transaction, so a failed commit leaves no session
        // pointing at a user or device that was never written.
        tokens = await IssueAuthSessionTokensInTransactionAsync(
            conn,
            transaction,
            deviceId,
            userId,
            nowUtc,
            TimeSpan.FromMinutes(60),
            TimeSpan.FromDays(30));
        await transaction.CommitAsync();
    }

    // This runs only after the commit, so a cached refresh decision for this device id cannot
    // outlive the new session.
    AuthRefreshCoalescer.InvalidateDevice(deviceId);
    Log.Information("Lifecycle: {Event} {DeviceId} {Status} {UserId}", "anon_created", deviceId, "ok", userId);
    var registeredDevice = new DeviceRegistrationResponse(
        deviceId,
        userId,
        deviceName,
        platform,
        nowUtc.UtcDateTime.ToString("O"),
        nowUtc.UtcDateTime.ToString("O"),
        false,
        tokens.AccessToken,
        tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
        tokens.RefreshToken,
        tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"));
    return Results.Ok(new EmailVerifyResponse(
        userId,
        tokens.AccessToken,
        tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
        tokens.RefreshToken,
        tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"),
        registeredDevice,
        null,
        false,
        null,
        null));
});

app.MapPost("/auth/link/resolve", async Task<IResult> (AuthResolveRequest payload) =>
{
    var authId = payload?.AuthId?.Trim();
    var secret = payload?.Secret?.Trim();
    if (string.IsNullOrWhiteSpace(authId) || string.IsNullOrWhiteSpace(secret))
    {
        return ProblemResult(404, "link_expired", "The link is invalid or expired. Request a new one.");
    }

    var nowUtc = DateTimeOffset.UtcNow;
    var otp = await LoadEmailOtpByAuthIdAsync(metadataDbPath, authId);
    if (otp is null || otp.LinkSecretHash is null)
    {
        return ProblemResult(404, "link_expired", "The link is invalid or expired. Request a new one.");
    }

    // Only a valid, unexpired link secret returns the derived code. The code comes from the secret
    // itself, not from stored data.
    var verification = EmailOtp.VerifyByLink(otp.LinkSecretHash, otp.ExpiresAtUtc, otp.DevicesEnrolled, secret, nowUtc);
    if (verification == EmailOtpVerifyResult.Expired)
    {
        // Only expiry gets 410. Every other failure gives the same 404 so a guessed authId is
        // indistinguishable from a wrong secret.
        return ProblemResult(410, "link_expired", "The link has expired. Request a new one.");
    }

    if (verification is EmailOtpVerifyResult.Valid or EmailOtpVerifyResult.ValidForEnrolledAccount)
    {
        return Results.Ok(new
        {
            code = EmailOtp.DeriveCode(secret),
            expiresAtUtc = otp.ExpiresAtUtc.UtcDateTime.ToString("O")
        });
    }

    return ProblemResult(404, "link_expired", "The link is invalid or expired. Request a new one.");
});

// The launcher asks for the same link details under /auth/link/preview (EmailAuthClient).
var linkInfo = async Task<IResult> (AuthResolveRequest payload) =>
{
    var authId = payload?.AuthId?.Trim();
    var secret = payload?.Secret?.Trim();
    if (string.IsNullOrWhiteSpace(authId) || string.IsNullOrWhiteSpace(secret))
    {
        return LinkExpiredResult();
    }

    var otp = await LoadEmailOtpByAuthIdAsync(metadataDbPath, authId);
    // Unlike resolve, info also refuses a link that has already been consumed.
    if (otp is null || otp.LinkSecretHash is null || otp.ConsumedAtUtc.HasValue)
    {
        return LinkExpiredResult();
    }

    var verification = EmailOtp.VerifyByLink(otp.LinkSecretHash, otp.ExpiresAtUtc, otp.DevicesEnrolled, secret, DateTimeOffset.UtcNow);
    if (verification is EmailOtpVerifyResult.Valid or EmailOtpVerifyResult.ValidForEnrolledAccount)
    {
        return Results.Ok(new
        {
            email = EmailOtp.DisplayEmail(otp.Email),
            expiresAtUtc = otp.ExpiresAtUtc.UtcDateTime.ToString("O")
        });
    }

    return LinkExpiredResult();
};
app.MapPost("/auth/link/info", linkInfo);
app.MapPost("/auth/link/preview", linkInfo);

app.MapPost("/auth/link", async Task<IResult> (HttpRequest request) =>
{
    var bearerToken = ExtractBearerToken(request);
    if (string.IsNullOrWhiteSpace(bearerToken))
    {
        return Results.Unauthorized();
    }

    var nowUtc = DateTimeOffset.UtcNow;
    var session = await ValidateSessionAsync(metadataDbPath, bearerToken, nowUtc);
    if (session is null)
    {
        return Results.Unauthorized();
    }

    if (session.DeviceRevoked)
    {
        return DeviceRevokedResult(session.DeviceId);
    }

    var user = await LoadUserAsync(metadataDbPath, session.UserId);
    // Adding a device needs an account with an email, since the link is stored as an email login.
    if (user is null || string.IsNullOrWhiteSpace(user.Email))
    {
        return ProblemResult(409, "email_required", "Verify your email before adding devices.");
    }

    string authId;
    string linkSecret;
    string deviceLinkCode;
    DateTimeOffset expiresAtUtc;
    await locker.WaitAsync();
    try
    {
        authId = EmailOtp.GenerateAuthId();
        linkSecret = EmailOtp.GenerateLinkSecret();
        deviceLinkCode = EmailOtp.DeriveCode(linkSecret);
        // The device link uses the same 60-minute expiry and "login" purpose as an emailed code.
        expiresAtUtc = nowUtc.AddMinutes(60);
        await StoreEmailOtpAsync(
            metadataDbPath,
            EmailAuthValidation.NormalizeEmail(user.Email) ?? user.Email,
            EmailOtp.Hash(deviceLinkCode),
            expiresAtUtc,
            nowUtc,
            "login",
            authId,
            EmailOtp.HashLinkSecret(linkSecret));
    }
    finally
    {
        locker.Release();
    }

    // The same site-base rule as in /auth/email/start, without an intent suffix.
    var joinBase = options.JoinBaseUrl.TrimEnd('/');
    var lastSlash = joinBase.LastIndexOf('/');
    var siteBase = lastSlash > "https://".Length ? joinBase.Substring(0, lastSlash) : joinBase;
    var authUrl = $"{siteBase}/a/{authId}#s={Uri.EscapeDataString(linkSecret)}";
    Log.Information("Lifecycle: {Event} {AuthId} {Status} {UserId}", "auth_link_created", authId, "ok", session.UserId);
    return Results.Json(
        new
        {
            authId,
            linkSecret,
            code = deviceLinkCode,
            authUrl,
            expiresAtUtc = expiresAtUtc.UtcDateTime.ToString("O")
        },
        statusCode: StatusCodes.Status201Created);
});

#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
var mailbox = new P2pMailbox(options.StorageRoot);
// The account for a one-time join check arrives — and can be retried — long after the
// check itself; keep the exact decision so those retries are judged the same way.
var singleJoinControlRequests = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

app.Lifetime.ApplicationStarted.Register(() =>
{
    Log.Information("Lifecycle: {Event} {Port} {MaxUploadBytes} {BackendMode} {ProtocolVersion} {SchemaVersion} {Version} {MaxRealtimeFrameBytes} {EmailDelivery}", "server_started", options.Port, options.MaxUploadBytes, options.BackendMode, CurrentBackendProtocolVersion, CurrentSchemaVersion, assemblyVersion, options.MaxRealtimeFrameBytes, emailSender.ModeDescription);
});

#endif // START_PENDING
// Routes whose handlers compile now. The other Map calls follow as their files come into the
// build (see the README, "server start").

// The Map calls and loops below wait, block by block, for the held-out file each names; drop a
// block's #if when its file builds.
// Contact Clipboard binds its offers to this relay's public origin (empty while the feature is off).
contactClipboardRelayDomain = VellaTor.Server.ContactClipboard.ContactClipboardEndpoints.ResolveRelayDomain(
    options.PublicUrl ?? string.Empty,
    options.ContactClipboardEnabled);
// Share links (/share-links, /dl/{token}, /s/{token}), public downloads, the manual transfer
// batch and E2E routes, /me/key-store-status, contacts, /invites/create and the contact-clipboard
// routes (Program.ShareAndTransferRoutes).
MapShareAndTransferRoutes(app);
// The remote-access tunnel broker (Program.ApiEndpoints); its routes' paths are named nowhere yet but
// /v1/tunnel/data/{tunnelId}.
tunnelBroker = CreateTunnelBroker(options, app, metadataDbPath);
WireTunnelBrokerShutdown(tunnelBroker, app.Lifetime, app.Logger);
// The managed Remote Desktop relay (Program.ApiEndpoints) and its routes (/remote-desktop/...).
remoteDesktopBroker = CreateRemoteDesktopBroker(app, metadataDbPath);
WireRemoteDesktopBrokerShutdown(remoteDesktopBroker, app.Lifetime, app.Logger);
MapRemoteDesktopRoutes(app);
// Readiness probes and counters (Program.BillingStatusAndReleases); the launcher tries /health/ready, /ready,
// /health/live and /health in that order.
app.MapGet("/health/ready", Ready);
app.MapGet("/ready", Ready);
app.MapGet("/stats", Stats);
// Health (Program.EndpointHandlers's EndpointHandlers) and the version (Program.MaintenanceSweep).
var endpointHandlers = new EndpointHandlers();
app.MapGet("/health", endpointHandlers.GetReadyHealth);
app.MapGet("/health/live", endpointHandlers.GetLiveHealth);
app.MapGet("/version", GetServerVersion);
// Folders (Program.Routes): the agent and the launcher call POST /folders/create and GET /folders.
var routeHandlers = new RouteHandlers();
app.MapPost("/folders/create", routeHandlers.HandleCreateFolder);
app.MapGet("/folders", routeHandlers.HandleListFolders);
app.MapGet("/folders/{folderId}/devices", routeHandlers.HandleGetFolderDevices);
app.MapGet("/folders/{folderId}/e2e", routeHandlers.HandleGetFolderE2E);
app.MapPut("/folders/{folderId}/e2e", routeHandlers.HandleSetFolderE2E);
app.MapGet("/folders/{folderId}/file-status", routeHandlers.HandleGetFolderFileStatus);
app.MapPost("/folders/{folderId}/file-events", routeHandlers.HandleReportFileEvent);
app.MapGet("/folders/{folderId}/file-events", routeHandlers.HandleListFileEvents);
// /changelog/ack, HEAD /blobs/{id}, /upload-sessions (Program.UploadSessionRoutes).
MapUploadSessionRoutes(app);
// PUT /upload-sessions/{id}/chunks/{index} and POST /upload-sessions/{id}/complete.
MapUploadSessionChunkRoutes(app);
// Maintenance: the startup storage audit, the payload-receipt admission that waits for its
// reconcile (Program.ApiEndpoints), then the periodic sweep and proactive relay eviction (Program.RuntimeLoops).
StartStartupStorageAudit();
RegisterPayloadReceiptAdmission(app, metadataDbPath, new System.Runtime.CompilerServices.StrongBox<bool>(), new SemaphoreSlim(1, 1),
    shareLinkFinalizationCoordinator.ReconcileAbandonedDirectPreparationsAsync, stagedBlobStorage,
    durableUploadReservationStore, physicalSidecarInventorySweepGate);
if (options.MaintenanceSweepEnabled)
{
    _ = Task.Run(new ServerRuntime().RunMaintenanceSweepLoopAsync);
}

// Program.ApiEndpoints's loops: the operation-outcome monitor, and the lifecycle outbox's PostHog delivery
// (armed only when VELLATOR_POSTHOG_TOKEN is set).
StartOperationOutcomeMonitor(app, operationOutcomeMonitor);
StartLifecyclePostHogOutboxPump(app, new LifecyclePostHogOutboxPump(lifecycleLedger, metadataDbPath,
    Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_TOKEN"),
    Environment.GetEnvironmentVariable("VELLATOR_POSTHOG_HOST") ?? "https://eu.i.posthog.com", app.Logger));
MapAgentRoutes(app);
MapDownloadRoutes(app);
// Identity, account, device-clipboard and billing routes (Program.IdentityRoutes.cs).
MapIdentityRoutes(app);
MapSyncCheckRoutes(app);
MapLauncherRoutes(app);
// The launcher's calls whose handlers stood unmapped, and the folder delete, reset and
// deletion impact (Program.Routes.ClientCalls.cs).
MapClientCallRoutes(app);
MapAccountLifecycleRoutes(app);
// The public site: download, install and release pages, the e-mailed and invite link pages,
// /update/check, and the contact, waitlist and funnel posts (Program.PublicRoutes).
MapPublicRoutes(app);
// Invite consume (Server.Http.Invites.cs); the agent's user bootstrap and the launcher's device
// folder profiles (Program.DeviceAndUserEndpoints).
RegisterInviteEndpoints(app);
app.MapPost("/users/upsert", (HttpRequest request, UpsertUserRequest payload) => UpsertUser(request, payload, options, metadataDbPath, lifecycleLedger));
app.MapGet("/me/device-folder-profiles", (HttpRequest request, CancellationToken cancellationToken) => ListDeviceFolderProfiles(request, metadataDbPath, cancellationToken));
app.MapPost("/me/device-folder-profiles/apply", (HttpRequest request, DeviceFolderProfileApplyRequest payload, CancellationToken cancellationToken) => ApplyDeviceFolderProfile(request, payload, metadataDbPath, cancellationToken));

// Kestrel listens on all interfaces over plain HTTP on the configured port.
app.Run($"http://0.0.0.0:{options.Port}");
#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")
// After Run returns, the stop and save are repeated. This covers a shutdown where the
// hosted-service stop budget expired before the loop finished its last batch.
p2pHandoffCleanup.RequestStop();
p2pHandoffs.ForceSaveNow();
#endif // START_PENDING
return 0;

#if START_PENDING // held: its types exist nowhere in this repository yet (see the README, "server start")

string GetStorageReport(string requestedUserId)
{
    Directory.CreateDirectory(options.StorageRoot);
    var drive = new DriveInfo(Path.GetPathRoot(options.StorageRoot) ?? options.StorageRoot);
    var storedBytes = accountInventory.AccountStorageBytes(requestedUserId);

    return JsonSerializer.Serialize(new
    {
        backendMode = "local",
        usesCloudInitiatedAccountChanges = options.CloudInitiatedAccountChanges,
        accountScope = options.CloudInitiatedAccountChanges
            ? "relay_and_cloud_initiated_account_changes"
            : "relay_only_your_devices_handle_other_account_changes",
        usesRelayFallback = true,
        metadataByteAccounting = "disabled",
        driveTotalBytes = drive.TotalSize,
        driveFreeBytes = drive.AvailableFreeSpace,
        requestedUserId = requestedUserId,
        requestedUserStoredBytes = storedBytes,
        usersWithHostedBytes = accountInventory.UserCount,
        totalHostedBytes = accountInventory.TotalHostedBytes
    });
}

void AppendLifecycleEvent(
    HttpRequest httpRequest,
    string action,
    string? requestedUserId,
    string? deviceId,
    DateTimeOffset? occurredAtUtc = null)
{
    // Client device events are an allowlist: arbitrary strings would let a rogue
    // caller grow the append-only ledger (and push telemetry) without bound.
    var clientEvent = action is "edit_conflict_received" or "edit_conflict_saved"
        or "conflict_decision_local" or "conflict_decision_local_proxy"
        or "conflict_decision_synced" or "conflict_decision_failed"
        or "conflict_apply_start" or "conflict_apply_success" or "conflict_apply_failure"
        or "editor_conflict_received" or "editor_conflict_saved" or "editor_autosave_proxy";
    // Allowlisted client events are dropped when no user id is known. Server-side events may be
    // recorded without one.
    if (requestedUserId is null && clientEvent)
    {
        return;
    }

    var clientVersion = Infrastructure.AppSupportedClientVersions.NormalizeOrDefault(httpRequest.Headers["X-MagicFolder-Client-Version"].FirstOrDefault());

    // Export host metadata is device-reported through an HTTP header for large host names. Keep
    // the remote peer distinct for security audit, but report only the matched export host that
    // the client measured through base-aware path URLs.
    var clientRequestRole = httpRequest.Headers["X-MagicFolder-Request-Role"].FirstOrDefault()?.Trim();
    var exportServerHost = ClientServerHostResolver.Resolve(
        httpRequest.Headers[ClientServerHostResolver.HeaderName].FirstOrDefault(),
        clientRequestRole,
        SourceEnvironmentIsNonProduction(httpRequest.Headers["X-MagicFolder-Source-Environment"].FirstOrDefault()),
        ClientServerHostResolver.NormalizeServerBaseUrl(options.JoinBaseUrl));

    var clientPlatform = httpRequest.Headers["X-MagicFolder-Client-Platform"].FirstOrDefault();

    lifecycleLedger.Append(new LifecycleEventInput(
        Event: action,
        UserId: requestedUserId,
        DeviceId: deviceId,
        OccurredAtUtc: occurredAtUtc ?? DateTimeOffset.UtcNow,
        Source: clientEvent ? "client" : "server",
        Platform: clientPlatform ?? httpRequest.Headers.UserAgent.FirstOrDefault(),
        ClientVersion: clientVersion,
        ServerHost: exportServerHost,
        TrafficType: httpRequest.Headers[AppTrafficMarker.TrafficTypeHeader].FirstOrDefault()?.Trim(),
        Status: "recorded",
        ConflictPath: null,
        ConflictSequence: null,
        RequestId: httpRequest.HttpContext.TraceIdentifier,
        // Loopback proxy fallback (role=agent on 127.0.0.1) supplies the machine-reported
        // current time for its one-time backfill of buffered pre-fix events.
        ReportedAtUtc: ClientReportedTime(httpRequest)));

    // A routine first event is a fleet-wide surge the moment an update rolls out: store the ledger row, but
    // push only the well-formed cohorts that deserve visibility.
    RoutineTelemetryAlarms.Record(action, exportServerHost, clientVersion, clientPlatform);
}

// The client's local clock at the moment it sent the request. Rows without the header
// (any 1.3.1 build) simply carry no reported time.
DateTimeOffset? ClientReportedTime(HttpRequest httpRequest)
{
    var raw = httpRequest.Headers["X-MagicFolder-Client-Time"].FirstOrDefault();
    // A timestamp without an offset is taken as UTC. An unparseable or missing header yields null
    // rather than the server time.
    return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var reported)
        ? reported
        : null;
}

async Task SendDeviceScopedPushAsync(
    HttpRequest httpRequest,
    string? requestedUserId,
    string action,
    string path)
{
    // A null user means nothing is pushed, not an error.
    if (requestedUserId is null)
    {
        return;
    }

    var deviceId = httpRequest.Headers["X-MagicFolder-Client-Id"].FirstOrDefault();
    await SendPushSilentlyAsync(
        requestedUserId,
        async (userId, cancellationToken) =>
        {
            // Nothing is recorded or pushed when the request carries no client id header or the
            // user id is blank.
            if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            if (await VellaTor.Core.Devices.DevicePushRegistryService.TryRecordActionablePushAsync(
                    metadataDbPath,
                    deviceId,
                    userId,
                    cancellationToken))
            {
                // The ledger row is appended only when the registry accepted an actionable push
                // for this device.
                await lifecycleLedger.AppendAsync(new LifecycleEventInput(
                    Event: "push_notification_sent",
                    UserId: userId,
                    DeviceId: null,
                    OccurredAtUtc: DateTimeOffset.UtcNow,
                    Source: "server",
                    Platform: null,
                    ClientVersion: null,
                    TrafficType: httpRequest.Headers[AppTrafficMarker.TrafficTypeHeader].FirstOrDefault()?.Trim(),
                    Status: "sent",
                    ConflictPath: NormalizeConflictPath(path),
                    ConflictSequence: null),
                    cancellationToken);
            }
        },
        action,
        path);
}

// Incoming invites are cross-account and have no shared folder. The sender must not syncRequired other members
// into an unrelated account; the pending account watches for one chance to discover its invite. After a response,
// folder convergence is the real intent — the folder-scoped sync trigger is additionally gated by per-folder
// membership (O5).
async Task SendIncomingInvitePushAsync(
    HttpRequest httpRequest,
    string targetUserId,
    string action,
    string path)
{
    await SendDeviceScopedPushAsync(httpRequest, targetUserId, action, path);
}

async Task SendPushSilentlyAsync(
    string userId,
    Func<string, CancellationToken, Task> send,
    string action,
    string path)
{
    try
    {
        // The push runs without a cancellation token and may return a null task. Any exception is
        // logged as push_notification_failed and never reaches the caller.
        var pushTask = send(userId, CancellationToken.None);
        if (pushTask is not null)
        {
            await pushTask;
        }
    }
    catch (Exception ex)
    {
        Log.Warning(
            ex,
            "Lifecycle: {Event} {UserId} {Status} {Action} {ConflictPath}",
            "push_notification_failed",
            userId,
            "failed",
            action,
            NormalizeConflictPath(path));
    }
}

async Task<IResult> VerifyRealtimeFolderMembership(
    HttpRequest httpRequest,
    string folderId,
    string[] deviceIds)
{
    // Ids are trimmed, blanks dropped and duplicates removed with ordinal comparison. A null array
    // becomes empty.
    deviceIds = deviceIds?
        .Select(deviceId => deviceId.Trim())
        .Where(deviceId => !string.IsNullOrWhiteSpace(deviceId))
        .Distinct(StringComparer.Ordinal)
        .ToArray() ?? [];

    // No proven device can affect no folder member. Return before reading any package
    // record: a proof made stale by a concurrent transfer must never become non-zero only
    // because this membership lookup was skipped. Explicitly malformed ids are rejected
    // only when at least one live row could have consulted them.
    if (deviceIds.Length == 0)
    {
        return Results.Ok(new { destinationIds = Array.Empty<string>() });
    }

    var requestedUserId = httpRequest.Headers["X-MagicFolder-User-Id"].FirstOrDefault()?.Trim();
    // Malformed ids are rejected only when a user id header is present.
    if (!string.IsNullOrWhiteSpace(requestedUserId)
        && deviceIds.Any(deviceId => !DeviceId.TryParse(deviceId, out _)))
    {
        return Results.BadRequest(new { error = "invalid_device_id" });
    }

    await locker.WaitAsync();
    try
    {
        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();

        // The result keeps the input order and includes only ids that passed the lookup.
        var verifiedDeviceIds = new List<string>(deviceIds.Length);
        foreach (var deviceId in deviceIds)
        {
            // BELOW: useDeviceRow reads "users o JOIN folders f INNER JOIN folder_members m"
            //        statement-building fragment inside FolderMemberColumn — element ref
            //        "db.storage/sqlite.use-device-row-query.v1" matched on this call site
            await using var command = ServerDb.CreateCommand(connection, new[]
            {
                "SELECT fm.user_id",
                "FROM users u",
                "JOIN folders f ON f.folder_root_hash = @folderId AND f.deleted_at_utc IS NULL",
                "JOIN folder_package_membership fpm ON fpm.folder_id = f.id",
                "JOIN folder_package_records fpr ON fpr.account_id = fpm.account_id AND fpr.record_id = fpm.record_id",
                "JOIN folder_members fm ON fm.folder_id = f.id",
                "WHERE u.id = @userId",
                "  AND fpr.user_id = fm.user_id AND fpr.folder_id = fm.folder_id",
                "  AND fpm.included = 1 AND fpr.lifecycle_state = 'live'",
                "  AND fpr.auto_delete_at_utc IS NULL AND fpm.hidden_by_device_id IS NULL",
                "  AND fm.user_id != @userId AND fm.device_id = @deviceId AND fm.access_mode IN ('rw', 'ro')",
                "LIMIT 1;",
            }, ServerDbCommandProfile.PointLookup);
            ServerDb.AddParameter(command, "folderId", folderId);
            ServerDb.AddParameter(command, "userId", requestedUserId);
            ServerDb.AddParameter(command, "deviceId", deviceId);
            // A device is kept only if it is another member's device (fm.user_id differs from the
            // caller) with rw or ro access on a folder that is not deleted, reached through a
            // live, included, unhidden package record with no auto-delete time. LIMIT 1 makes this
            // an existence check.
            if (await command.ExecuteScalarAsync() is not null)
            {
                verifiedDeviceIds.Add(deviceId);
            }
        }

        return Results.Ok(new { destinationIds = verifiedDeviceIds });
    }
    finally
    {
        locker.Release();
    }
}

async Task<bool> CanAccessRealtimeUser(HttpRequest httpRequest, string targetUserId)
{
    await locker.WaitAsync();
    try
    {
        return await CanRequestAccessUserAsync(httpRequest, metadataDbPath, targetUserId, HttpMethods.Get);
    }
    finally
    {
        locker.Release();
    }
}

async Task<IResult?> ValidateRealtimeUserMatchesBearer(
    HttpRequest httpRequest,
    string targetUserId,
    string invalidBearerMessage,
    string missingUserMessage)
{
    var token = ExtractBearerToken(httpRequest);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Unauthorized();
    }

    await locker.WaitAsync();
    try
    {
        var validation = await ValidateAccountAccessAsync(
            metadataDbPath,
            options.StorageRoot,
            targetUserId,
            token,
            DateTimeOffset.UtcNow);
        if (validation == AccountAccessValidation.Invalid)
        {
            return Results.Unauthorized();
        }

        if (validation == AccountAccessValidation.AccountDeletionPending)
        {
            return AccountDeletionPendingResult();
        }

        // An unknown user or missing credentials map to 400 with the caller's message. Any other
        // valid outcome returns null, meaning access is granted.
        return validation is AccountAccessValidation.UserNotFound or AccountAccessValidation.MissingCredentials
            ? Results.BadRequest(new { error = missingUserMessage })
            : null;
    }
    finally
    {
        locker.Release();
    }
}

// contact-join: NOT the `join` flow
// /contact/join/* is deliberately a different, stricter flow than /join/*.
//
// /join/* is one door: a 534M knowledge space should not feel unlockable with only 8 digits, so
// the link token and the server secret travel together and the shortened link is bound to a short
// confirmation code. It stays exactly as it is.
//
// Contact sharing is a different threat model. The joiner types a name (and, today, a six-character
// code) on a clean device in plaintext, and a serverless exchange cannot surface a channel
// fingerprint to gate it. So the code wont be the only door anywhere near this build: it gates a
// sharing ceremony on the user's own server, held to the same online-guessing budget on EVERY entry
// point (magic-folder:// deep link, /join pasted straight into a device agent, and the web page
// alike) and resolved through the same account and device lookup.
//
// The joiner is anonymous: it has no device key and no session, so this is a short-lived UNSIGNED
// claim - display name, account id, key-agreement key - and nothing else. Every signature,
// composite member key and safety number is made on the joiner's own device once it has verified
// those bytes hash to the digest the sharer scanned. Bytes the server cannot influence.

// /story/* routes removed (D-2): G-5 cleared DbSenderRoutePinStore — per-pair state
// belonged on the sender's device, never on the relay. Unused StoryquoteCiphertextEndpoints,
// StoryWelcomeMailboxItem, StoryWelcomeMailboxHttp types removed in the same cleanup sweep.
// /invite-key/* routes removed (D-2): cross-account invitee key publishing is superseded by
// the device-agent-only file-sharing invite flow. Cross-account channel invites go through
// /story/invitations/* and the pair-share flow, not a server-side public-key directory.
// InviteAccountKeyHttp type removed in the same cleanup sweep.

// /share/* routes removed (D-2): superseded by the device-agent-only file-sharing invite flow,
// which obtains inviter keys out-of-band rather than through a server-side public-key directory.
// SharePeerKeyHttp / ShareKeyHttp types removed in the same cleanup sweep.

// /join/* routes removed (D-2): G-2 cleared DbJoinProbeAttemptStore / DbAccountSetupJoinRequestStore
// — both SQL-backed and reachable from the qualified auth/invite flows directly, no in-memory
// haul-back surface for a rewrite of the same shape (`join` type catalog removal probe: 2026/07/13).
// WebJoinRequest type removed in the same cleanup sweep.

// /depot/* routes removed (D-2): legacy planned-update notice superseded by /updates/notice.
// No handler in VellaTor.Server ever populated the notice (always returned null); zero live callers.
// DepotNotice type removed in the same cleanup sweep.

string GetJoinPayloadPath(string root, string shortCode)
{
    var normalized = NormalizeShortCode(shortCode);
    Directory.CreateDirectory(root);
    return Path.Combine(root, normalized + ".json");
}

// Per-account path (was storageRoot-shared in H004). Account userId comes from the
// request header; back-compat: if missing, fallback to "default" so old agent versions
// still operate against an isolated namespace (NOT shared with other accounts).
string GetMailboxPath(string root, string folderRootHash)
{
    var safeRoot = folderRootHash.Trim();
    // Splitting on invalid file-name characters removes them and joins the pieces with "_", e.g.
    // "ab/cd" becomes "ab_cd". The folder part therefore contains no path separator of the host
    // file system.
    safeRoot = string.Join("_", safeRoot.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
    if (string.IsNullOrWhiteSpace(safeRoot))
    {
        // A value made only of invalid characters or whitespace leaves nothing and is refused
        // rather than mapped onto the root itself.
        throw new InvalidOperationException("Invalid folder root hash.");
    }
    var sub = Path.Combine(root, safeRoot);
    Directory.CreateDirectory(sub);
    return Path.Combine(sub, "mailbox.json");
}

string? BootstrapCheckoutPath(string? queryPath)
{
    if (!string.IsNullOrWhiteSpace(queryPath))
    {
        // An explicit query path wins over the configured path. A blank configured path yields
        // null.
        return queryPath.Trim();
    }

    var configured = options.BootstrapCheckoutPath?.Trim();
    return string.IsNullOrWhiteSpace(configured) ? null : configured;
}

// New canonical on-disk layout for an account's mailbox (one directory per folder).
string GetFolderMailboxPath(string userId, string folderRootHash)
{
    return GetFolderMailboxPathInRoot(metadataRoot, userId, folderRootHash);
}

// Shard-aware variant used for startup migration, where an account's home root
// (and its mailboxes and intake spool) lives under intake/<shard>/ rather than
// the flat metadata root. userId already carries the "s{N}-" shard prefix.
string GetFolderMailboxPathInRoot(string root, string userId, string folderRootHash)
{
    // The same cleaning applies to both user id and folder hash. A null or fully stripped value
    // throws instead of falling back to a shared directory.
    var safeUserId = string.Join("_", (userId ?? string.Empty).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
    if (string.IsNullOrWhiteSpace(safeUserId)) throw new InvalidOperationException("Invalid account user id.");
    var safeRoot = (folderRootHash ?? string.Empty).Trim();
    safeRoot = string.Join("_", safeRoot.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
    if (string.IsNullOrWhiteSpace(safeRoot)) throw new InvalidOperationException("Invalid folder root hash.");
    // Layout: <root>/<userId>/folders/<folderHash>/mailbox.json. The directory is created on every
    // call.
    var dir = Path.Combine(root, safeUserId, "folders", safeRoot);
    Directory.CreateDirectory(dir);
    return Path.Combine(dir, "mailbox.json");
}

string GetResetPayloadPath(string root, string shortCode)
{
    var normalized = NormalizeShortCode(shortCode);
    Directory.CreateDirectory(root);
    return Path.Combine(root, normalized + ".json");
}

string GetEmailOtpPath(string root, string email)
{
    Directory.CreateDirectory(root);
    return Path.Combine(root, email + ".json");
}

string ExtractBearerToken(HttpRequest httpRequest)
{
    // Query-string token support was removed 2026-08-05 (smoke-test finding S10): access
    // tokens leaked into HTTP access logs. Bearer header only — clients never used the
    // query form.
    var header = httpRequest.Headers.Authorization.FirstOrDefault();
    // header[7..] skips "Bearer " (7 characters) in any letter case. Any other scheme, or no
    // header, yields an empty string, which every caller treats as unauthenticated.
    return header?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true
        ? header[7..].Trim()
        : string.Empty;
}

IResult AccountDeletionPendingResult() => Results.Json(
    new { error = "account_deletion_pending" },
    statusCode: StatusCodes.Status410Gone);

// A device credential remains temporarily usable throughout its lifecycle so the client can
// fetch or decline local work. No outcome reactivates the device, revokes another device, or
// changes membership; those are distinct explicit actions on the authenticated control routes.
IResult? DeviceRevocationResult(
    DeviceRevocationResult status,
    bool allowAccountDeletionPending = false)
{
    if (status == VellaTor.Core.Devices.DeviceRevocationResult.AccountDeletionPending && !allowAccountDeletionPending)
    {
        return AccountDeletionPendingResult();
    }

    // Only DeviceRevoked becomes a 403. Every other status, including pending deletion when
    // allowed, lets the caller continue.
    return status == VellaTor.Core.Devices.DeviceRevocationResult.DeviceRevoked
        ? Results.Json(
            new { error = "device_revoked" },
            statusCode: StatusCodes.Status403Forbidden)
        : null;
}

async Task<IResult?> ValidateRealtimeAccess(
    HttpRequest httpRequest,
    string folderRootHash,
    string? requestedUserId)
{
    var token = ExtractBearerToken(httpRequest);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Unauthorized();
    }

    await locker.WaitAsync();
    try
    {
        var session = await ValidateSessionAsync(
            metadataDbPath,
            token,
            DateTimeOffset.UtcNow);
        if (session is null)
        {
            return Results.Unauthorized();
        }

        if (session.DeviceRevoked)
        {
            return DeviceRevokedResult(session.DeviceId);
        }

        if (!TrafficMarkerHeaders.TryResolveOrLegacy(
                httpRequest,
                options.TrafficMarkerToken,
                out var sessionType))
        {
            // A request with no resolvable marker is refused before the folder lookup.
            return Results.Text("traffic_type_required", statusCode: StatusCodes.Status400BadRequest);
        }

        // The 113 marker value expects a session stamped Traffic113. Every other accepted marker
        // is compared against Traffic112.
        var expectedType = sessionType == AppTrafficMarker.Traffic113Value
            ? AppTrafficMarker.Traffic113
            : AppTrafficMarker.Traffic112;
        if (!string.Equals(session.TrafficType, expectedType, StringComparison.Ordinal))
        {
            return Results.Text("session_marker_mismatch", statusCode: StatusCodes.Status401Unauthorized);
        }

        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();
        if (!await HasFolderRealtimeAccessAsync(
                httpRequest,
                connection,
                folderRootHash,
                requestedUserId,
                fullFolderRequired: false))
        {
            return Results.BadRequest(new { error = "device_has_no_folder_access" });
        }
    }
    finally
    {
        locker.Release();
    }

    return null;
}

async Task<IResult?> ValidateRealtimeDeviceMatchesBearer(
    HttpRequest httpRequest,
    string targetDeviceId)
{
    var token = ExtractBearerToken(httpRequest);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Unauthorized();
    }

    await locker.WaitAsync();
    try
    {
        var session = await ValidateSessionAsync(
            metadataDbPath,
            token,
            DateTimeOffset.UtcNow);
        if (session is null)
        {
            return Results.Unauthorized();
        }

        if (session.DeviceRevoked)
        {
            return DeviceRevokedResult(session.DeviceId);
        }

        // The bearer may act only for its own device id, compared exactly (ordinal).
        return string.Equals(session.DeviceId, targetDeviceId, StringComparison.Ordinal)
            ? null
            : Results.Text("bearer_device_mismatch", statusCode: StatusCodes.Status403Forbidden);
    }
    finally
    {
        locker.Release();
    }
}

IResult? ValidateConfiguredClusterAuth(HttpRequest request)
{
    if (AdministratorEndpointRequests.IsAuthorized(
            request,
            adminTokens: options.AdminTokens,
            adminSessions.Exists))
    {
        return null;
    }

    // Tenanted callers authenticate through the session cookie/bearer branch above. The
    // route-shaped variant is retained for the pre-tenant single cluster only.
    var expected = options.ClusterToken;
    // An unset or blank cluster token refuses every non-admin caller rather than matching an empty
    // bearer.
    if (string.IsNullOrWhiteSpace(expected))
    {
        return Results.StatusCode(StatusCodes.Status401Unauthorized);
    }

    var actual = request.Headers.Authorization.ToString();
    // Unlike ExtractBearerToken, this prefix match is case-sensitive and the remainder is not
    // trimmed.
    if (!actual.StartsWith("Bearer ", StringComparison.Ordinal))
    {
        return Results.StatusCode(StatusCodes.Status401Unauthorized);
    }

    // Both sides are compared as UTF-16 bytes. FixedTimeEquals hides where the content differs,
    // but unequal lengths return false at once.
    var expectedBytes = Encoding.Unicode.GetBytes(expected);
    var actualBytes = Encoding.Unicode.GetBytes(actual[7..]);
    return CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes)
        ? null
        : Results.StatusCode(StatusCodes.Status401Unauthorized);
}

string? RequireConfiguredClusterToken(out IResult? failure)
{
    if (!string.IsNullOrWhiteSpace(options.ClusterToken))
    {
        failure = null;
        return options.ClusterToken;
    }

    failure = Results.StatusCode(StatusCodes.Status401Unauthorized);
    return null;
}

string? MasterKeyTransferFolderSyncReadReason(HttpRequest request, string userId)
{
    if (!MasterKeyTransferMailbox.HasFolderSyncSignal(request))
    {
        return null;
    }

    if (!MasterKeyTransferMailbox.IsProvisionalPartner(request, userId))
    {
        return "invite_exchange_incomplete";
    }

    var mailboxPath = mailbox.ResolvePath(userId);
    if (!File.Exists(mailboxPath))
    {
        return "no_escrow_record";
    }

    // Only the first mailbox item is weighed for escrow size.
    var mailboxWork = mailbox.Read(mailboxPath, userId, "");
    if (mailboxWork.Count == 0)
    {
        return "no_escrow_record";
    }

    return MasterKeyTransferMailbox.HasSubstantialEscrow(mailboxWork[0])
        ? null
        : "escrow_too_small";
}

static string MasterKeyTransferSyncReadReason(ShareInvitationRecord? invitation, string? targetDeviceName)
{
    if (invitation is null)
    {
        return "no_account_invite";
    }

    // For an invite still active, the reason is device_mismatch unless the target check returns
    // true. A null result counts as a mismatch.
    if (MasterKeyTransferMailbox.IsActive(invitation, DateTimeOffset.UtcNow))
    {
        return MasterKeyTransferMailbox.IsDeviceShareTarget(invitation, targetDeviceName) != true
            ? "device_mismatch"
            : "invite_not_claimed";
    }

    // Not active splits into expired and otherwise inactive, both evaluated at the current time.
    return MasterKeyTransferMailbox.IsExpired(invitation, DateTimeOffset.UtcNow) ? "invite_expired" : "invite_inactive";
}

static bool IsCrossAccountInvitationPending(
    ShareSecretMailboxClient.ShareInvitationRecord invitation,
    string requestedUserId,
    string? requestedDeviceId)
{
    // An answered or declined invitation is never pending.
    if (invitation.RecipientResponse is not null || invitation.IsDeclined)
    {
        return false;
    }

    if (!invitation.RecipientAccountResolved)
    {
        // Before the recipient account is resolved, the trimmed recipient email is compared as-is
        // with the requested user id.
        return string.Equals(invitation.RecipientEmail?.Trim(), requestedUserId, StringComparison.Ordinal);
    }

    // Once resolved, an invite is pending only if it targets the caller's account
    // and can be accepted on this device.
    return string.Equals(invitation.RecipientAccountId, requestedUserId, StringComparison.Ordinal)
        && invitation.CanAcceptOnDevice(requestedDeviceId);
}

async Task SaveMailboxAsync(
    string path,
    IReadOnlyList<PendingMailboxItem> nextItems,
    IReadOnlyList<PendingMailboxItem> incomingItems,
    string userId,
    string? performerDeviceId = null,
    int? expectedVersion = null)
{
    // Preserve newly arrived work instead of overwriting this process's stale
    // snapshot (CR-055). Version checks then surface true read-modify-write races.
    var result = mailbox.Update(
        path,
        current => current.Concat(incomingItems).ToArray(),
        userId,
        performerDeviceId,
        expectedVersion);
    if (result.Status == P2pMailboxUpdateStatus.VersionConflict)
    {
        throw new InvalidOperationException("P2P mailbox changed concurrently.");
    }
    // Partner mismatch, quota and unavailability all surface as the same exception, so callers
    // cannot tell them apart.
    if (result.Status is P2pMailboxUpdateStatus.PartnerMismatch or P2pMailboxUpdateStatus.QuotaExceeded or P2pMailboxUpdateStatus.MailboxUnavailable)
    {
        throw new InvalidOperationException("P2P mailbox could not accept the update.");
    }
}

WebJoinPayload? LoadJoinPayload(string root, string shortCode)
{
    var path = GetJoinPayloadPath(root, shortCode);
    if (!File.Exists(path))
    {
        return null;
    }

    var json = File.ReadAllText(path);
    var document = JsonDocument.Parse(json);
    var root2 = document.RootElement;
    // Each field accepts the snake_case name first and the camelCase name second. A missing secret
    // becomes an empty string.
    var joinSecret = GetStringProperty(root2, "server_secret", "joinSecret") ?? string.Empty;
    var createdAt = DateTimeOffset.TryParse(
        GetStringProperty(root2, "created_at_utc", "createdAtUtc"),
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
        out var parsedCreatedAt)
        ? parsedCreatedAt
        : DateTimeOffset.UtcNow;
    var expiresAt = DateTimeOffset.TryParse(
        GetStringProperty(root2, "expires_at_utc", "expiresAtUtc"),
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
        out var parsedExpiresAt)
        ? parsedExpiresAt
        : createdAt.AddMinutes(10);
    // A payload without a status is treated as still waiting.
    var status = GetStringProperty(root2, "status") ?? "waiting";

    return new WebJoinPayload(
        ClientPayload: GetStringProperty(root2, "client_payload", "clientPayload") ?? string.Empty,
        CreatedAtUtc: createdAt,
        ExpiresAtUtc: expiresAt,
        Status: status,
        JoinSecret: joinSecret);
}

void SaveJoinPayload(string root, string shortCode, WebJoinPayload payload)
{
    var path = GetJoinPayloadPath(root, shortCode);
    var document = new
    {
        client_payload = payload.ClientPayload,
        created_at_utc = payload.CreatedAtUtc.ToUniversalTime().ToString("O"),
        expires_at_utc = payload.ExpiresAtUtc.ToUniversalTime().ToString("O"),
        status = payload.Status,
        server_secret = payload.JoinSecret
    };

    // Times are written back in round-trip "O" format in UTC, so the loader above reads them
    // unchanged.
    File.WriteAllText(path, JsonSerializer.Serialize(document));
}

// Email-OTP state is SQL-only and keyed on email. The per-email in-process LOCK that used to live here
// (every new-email-OTP requestor sharing one global gate) is gone with it (Q23). The surviving
// per-MAILBOX ResetLockMap in /reset/* is a DIFFERENT thing: it serializes writes to one reset
// mailbox file, not a global OTP issuance gate.

string GenerateAuthId()
{
    // 12 random bytes give 24 lowercase hex characters.
    Span<byte> bytes = stackalloc byte[12];
    RandomNumberGenerator.Fill(bytes);
    return Convert.ToHexString(bytes).ToLowerInvariant();
}

CommandResult RunCommand(string fileName, IEnumerable<string> arguments)
{
    var startInfo = new ProcessStartInfo
    {
        FileName = fileName,
        WorkingDirectory = options.StorageRoot,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
    };

    foreach (var argument in arguments)
    {
        startInfo.ArgumentList.Add(argument);
    }

    using var process = new Process { StartInfo = startInfo };
    // The call is synchronous. Output and error streams are both read to the end before waiting
    // for exit, and the process runs in the storage root.
    process.Start();
    var stdout = process.StandardOutput.ReadToEnd();
    var stderr = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return new CommandResult(process.ExitCode, stdout, stderr);
}

void PrepareSingleFileRuntime()
{
    // Force the single-file bundle to deliver the on-demand native components that
    // SkiaSharp / Svg.Skia / HarfBuzz / Photino / Photino.Blazor depend on. If the dependency
    // graph ever bings back a component but the runtime fails before user code runs, this still
    // avoids the failure mode where those loaders check the extraction directory first.
    NativeLibrary.SetDllImportResolver(typeof(ServerOptions).Assembly, (_, _, _) => IntPtr.Zero);
}

// Resolve the content root deployment-agnostically (per the 6233d812 / db12d3dd ship plans):
// `"."` (working directory) is wrong for systemd / launchd, which start the server with `/` as
// CWD. Inside a PublishSingleFile bundle, `AppContext.BaseDirectory` points to
// `/tmp/.net/<hash>/` (the runtime extraction folder) — which is exactly why the old log showed
// runtime extraction as the content root and sent the graph back for fallback loads. The
// single-file application directory is retained across runs, so the resolver asks the host
// for `AppContext.GetData(AppContext.BundleProbingHashArgumentName)`, picks the alphabetically
// first `<bundle_hash>` directory under `tmp_root`, and uses that hash directory (with a
// `wwwroot/` preference) as BOTH the content root and the explicit extraction directory. See
// `Infrastructure/Paths.cs`.
//
// Runtime extraction and installer source files also cannot carry the integrity-protected
// `Resources/bootstrap/bootstrap-index.html` loader UI. Use either the embedded VM Bootstrap
// copy, or one on-demand read from the published Web SDK asset manifest for integrity-protected
// installer-source resource enumeration.
string? LoadEmbeddedAssetText(string name) =>
    ServerEmbeddedAssets.LoadText(Assembly.GetExecutingAssembly(), name);
string LoadInlineAssetText(string name) =>
    ServerPaths.ReadInlineAsset(
        name,
        Assembly.GetExecutingAssembly(),
        ResourceNames,
        AppContext.BaseDirectory,
        builder.Environment.ContentRootPath);
string? LoadAppIconBytes()
{
    // app-icon.ico is preferred and jobs.ico is the fallback, both matched by name suffix ignoring
    // case. Missing resource or stream yields null.
    var resource = ResourceNames.FirstOrDefault(n =>
        n.EndsWith("app-icon.ico", StringComparison.OrdinalIgnoreCase))
        ?? ResourceNames.FirstOrDefault(n =>
            n.EndsWith("jobs.ico", StringComparison.OrdinalIgnoreCase));
    if (resource is null) return null;

    var asm = Assembly.GetExecutingAssembly();
    using var stream = asm.GetManifestResourceStream(resource);
    if (stream is null) return null;

    using var ms = new MemoryStream();
    stream.CopyTo(ms);
    return Convert.ToBase64String(ms.ToArray());
}

void PrepareStorageSchemaWhenNeeded()
{
    Directory.CreateDirectory(options.StorageRoot);

    using var connection = ServerDb.Create(metadataDbPath);
    connection.Open();
    using var command = ServerDb.SchemaProbeCommand(connection);
    var probe = (List<object?>?)command.ExecuteScalar();
    // A missing probe row or null column counts as 0, which forces the meta rewrite above.
    var currentVersion = ServerDb.GetNullableIntValue(probe?.ElementAtOrDefault(0)) ?? 0;
    var metaExists = ServerDb.GetNullableIntValue(probe?.ElementAtOrDefault(1)) ?? 0;
    var hasSyncEvents = ServerDb.GetNullableIntValue(probe?.ElementAtOrDefault(2)) ?? 0;

    // Startup writes nothing only when the stored version equals the current one and both probed
    // tables report present. Any other state, including a fresh database, rewrites the version and
    // migration meta keys.
    if (currentVersion == CurrentSchemaVersion && metaExists > 0 && hasSyncEvents > 0)
    {
        return;
    }

    ServerDb.UpsertMeta(
        connection,
        ServerDb.SchemaVersionKey,
        CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture),
        DateTimeOffset.UtcNow.ToString("O"));
    ServerDb.UpsertMeta(
        connection,
        ServerDb.SchemaMigrationKey,
        CurrentSchemaMigration,
        DateTimeOffset.UtcNow.ToString("O"));
}

void AssertNoDuplicateRouteRegistrations()
{
    // Registrations are grouped by method and path together, so the same path under two methods is
    // allowed. Any duplicate stops startup.
    var duplicates = integrationMetadata.Values
        .GroupBy(static metadata => new { metadata.Method, metadata.Path })
        .Where(static group => group.Count() > 1)
        .Select(static group => $"{group.Key.Method} {group.Key.Path}")
        .ToArray();

    if (duplicates.Length > 0)
    {
        throw new InvalidOperationException(
            $"Duplicate API route registrations were discovered: {string.Join(", ", duplicates)}"
        );
    }
}
#endif // START_PENDING
