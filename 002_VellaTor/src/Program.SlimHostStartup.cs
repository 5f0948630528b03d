/*
 * Builds and runs the slim web host. Server options are loaded first and the request body cap is
 * set from them. Outcome sources, diagnostics, lifecycle scheduling and the route groups are then
 * registered on the built app before it starts serving.
 */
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

// Options are loaded before the builder because the Kestrel limit and several mounts below read
// them.
var options = AppConfiguration.LoadServerOptions(args);

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});


// Kestrel refuses any request whose body exceeds options.MaxUploadBytes before a route runs.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = options.MaxUploadBytes);

var app = builder.Build();



// Each source is registered under its key ("events", "invites" or "transfer_view") together with
// the delegate that supplies its snapshot.
OutcomeOps.RegisterSource("events", VellaTor.Core.Events.OutcomeOps.Snapshot);
OutcomeOps.RegisterSource("invites", VellaTor.Core.Dedup.OutcomeOps.Snapshot);
OutcomeOps.RegisterSource("transfer_view", ObservedTransferEstimate.OutcomeSnapshot);

// This queue is handed to the online asset diagnostics together with the storage root and the
// server version.
var onlineServedVersions = new System.Collections.Concurrent.ConcurrentQueue<string>();
OnlineAssets.AddOnlineAssetBundleDiagnostics(app, options.StorageRoot, onlineServedVersions, AppVersion.ServerVersion);

Lifecycle.LifecycleActivationScheduler.Attach(app);

// The three route groups are chained, and each Map call returns the app for the next.
app.MapVellaTorApiRoutes().MapVellaTorLifecycleApiRoutes().MapVellaTorReadableWebRoutes();

Email.EmailRoutes.Map(app, options);

ClosedFunnel.Mount(app);

// Telemetry status messages are written to the app log at Information level.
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

// Run blocks until the host shuts down.
app.Run();
