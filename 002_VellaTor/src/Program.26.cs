using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.Sqlite;
using Npgsql;
using Serilog;
using Serilog.Context;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Email;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Diagnostics;
using static VellaTor.Server.ServerHelpers;

var options = AppConfiguration.LoadServerOptions(args);
// Concurrent /upload-batch requests are capped at the processor count clamped to 2..16; the byte
// budget below uses the same factor.
var uploadBatchActiveRequests = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount, 2, 16));
var uploadBatchWaitingRequests = 0;
var uploadBatchRequestByteBudget = new WeightedResourceBudget(52428800L * Math.Clamp(Environment.ProcessorCount, 2, 16));

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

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
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = options.MaxUploadBytes);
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
    var publicLookupPermit = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_PUBLIC_LOOKUP_PERMIT"), out var plp) && plp > 0
        ? plp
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
    var deviceChallengePermit = int.TryParse(Environment.GetEnvironmentVariable("VELLATOR_DEVICE_CHALLENGE_PERMIT"), out var dcp) && dcp > 0
        ? dcp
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
});

var app = builder.Build();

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

OutcomeOps.RegisterSource("events", VellaTor.Core.Events.OutcomeOps.Snapshot);
OutcomeOps.RegisterSource("invites", VellaTor.Core.Dedup.OutcomeOps.Snapshot);
OutcomeOps.RegisterSource("transfer_view", ObservedTransferEstimate.OutcomeSnapshot);

var onlineServedVersions = new System.Collections.Concurrent.ConcurrentQueue<string>();
OnlineAssets.AddOnlineAssetBundleDiagnostics(app, options.StorageRoot, onlineServedVersions, AppVersion.ServerVersion);

Lifecycle.LifecycleActivationScheduler.Attach(app);

app.MapVellaTorApiRoutes().MapVellaTorLifecycleApiRoutes().MapVellaTorReadableWebRoutes();

Email.EmailRoutes.Map(app, options);

ClosedFunnel.Mount(app);

new TelemetryAssetEndpoints().Map(app, options.TelemetryProjectToken, msg => app.Logger.LogInformation("Telemetry: {Status}", msg));

ObservedTransferMount.Mount(app);

// Contact-clipboard routes are mapped only when enabled. The 429 handler above still checks
// IsRoute either way.
if (options.ContactClipboardEnabled)
    app.MapContactClipboardRoutes(
        new VellaTor.Core.ContactClipboard.ForceCliffsEnvelope(
            options.ContactForceMaxPerWindow,
            options.ContactForceWindowMinutes,
            options.ContactNoticeMaxPerWindow,
            options.ContactNoticeWindowMinutes
        ));

app.MapAuthDownloadPage(options.StorageRoot, options.WebDir);

app.Run();
