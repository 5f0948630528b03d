/*
 * Runs a small Kestrel HTTP server that lets LAN peers list, download and announce changes to
 * files in one synced folder. Health and metrics answer without checks, while the files, download
 * and notify routes first require header auth tied to the folder id, HTTP method and request path.
 * Downloads are resolved under folderPath and streamed back; notifications are logged and then
 * passed to the caller's callback. StartAsync must finish before Port holds the real port, and
 * DisposeAsync stops the server.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Embedded HTTP server that serves LAN file transfers.
/// </summary>
internal sealed class LanServer : IAsyncDisposable
{
    private WebApplication? _app;

    public int Port { get; private set; }

    internal static string DescribeNotification(LanNotification notification)
    {
        // The device id is cut to its first 12 characters: a 20-character id shows 12, a
        // 5-character id shows whole, and a null id prints nothing.
        return $"[sync][LAN] Change notification: {LogValue.Escape(notification.RelativePath)} " +
               $"from={notification.DeviceId?[..Math.Min(12, notification.DeviceId.Length)]}";
    }

    /// <summary>
    /// Starts the HTTP server. A requested port of 0 picks a free port.
    /// </summary>
    public async Task StartAsync(
        int requestedPort,
        string folderId,
        string folderPath,
        Func<IReadOnlyList<LanFileInfo>> getFiles,
        Action onNotifyReceived,
        CancellationToken ct)
    {
        Port = requestedPort;

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // IPAddress.Any listens on every IPv4 interface, so peers on other machines can
            // connect.
            kestrel.Listen(IPAddress.Any, requestedPort);
        });

        // With the logging providers cleared, hosting messages are not printed; only this class's
        // Console.WriteLine lines appear.
        builder.Logging.ClearProviders();

        _app = builder.Build();

        _app.MapGet("/lan/health", () => Results.Ok(new { status = "ok" }));
        _app.MapGet("/lan/metrics", () =>
            Results.Text(LanMetrics.FormatMetrics(), "text/plain"));

        // GET /lan/files — returns JSON array of file info
        _app.MapGet("/lan/files", (HttpContext ctx) =>
        {
            // The signed path must be exactly "/lan/files", so a token made for another route or
            // method does not pass.
            if (!ValidateAuth(ctx, folderId, "GET", "/lan/files"))
                return Results.Unauthorized();

            var files = getFiles();
            return Results.Content(JsonSerializer.Serialize(files), "application/json");
        });

        // GET /lan/download/{**path} — streams file content
        _app.MapGet("/lan/download/{**path}", (HttpContext ctx, string path) =>
        {
            // The signed path includes the full catch-all value, so a token covers one specific
            // file.
            if (!ValidateAuth(ctx, folderId, "GET", "/lan/download/" + path))
                return Results.Unauthorized();

            // Path traversal guard and service-path blocking (both enforced here for defence-in-depth)
            if (IsServicePath(path))
                return Results.BadRequest();

            // An Invalid failure gives 400, while a null result or a file missing on disk gives
            // 404.
            var localPath = RootedPathGuard.ResolveExistingPath(folderPath, path, out var pathFailure);
            if (pathFailure == RootedPathResolutionFailure.Invalid)
                return Results.BadRequest();
            if (localPath is null || !File.Exists(localPath))
                return Results.NotFound();

            var stream = RootedPathGuard.OpenExistingFile(localPath);
            if (stream is null)
                return Results.NotFound();

            // Range processing lets a peer fetch part of a file through Range headers.
            return Results.Stream(stream, "application/octet-stream", enableRangeProcessing: true);
        });

        // POST /lan/notify — receives change notifications from peers
        _app.MapPost("/lan/notify", async (HttpContext ctx) =>
        {
            if (!ValidateAuth(ctx, folderId, "POST", "/lan/notify"))
                return Results.Unauthorized();

            try
            {
                // RequestAborted stops the body read if the peer disconnects.
                var notification = await JsonSerializer.DeserializeAsync<LanNotification>(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                if (notification is not null)
                {
                    Console.WriteLine(DescribeNotification(notification));
                }
            }
            catch
            {
                // invalid JSON, just ignore
            }

            // The callback runs whether or not the body parsed, so any authenticated POST triggers
            // it.
            onNotifyReceived?.Invoke();

            return Results.Ok();
        });

        await _app.StartAsync(ct);

        if (Port == 0)
        {
            var addresses = _app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features
                .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
                ?.Addresses;
            Port = addresses?
                .Select(address => Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Port : 0)
                .FirstOrDefault(port => port > 0) ?? 0;
            if (Port == 0)
                throw new InvalidOperationException("LAN server started without reporting its assigned port.");
        }

        Console.WriteLine($"[sync][LAN] HTTP server listening on port {Port}");
    }

    /// <summary>
    /// A missing or blank header, or a timestamp that is not a whole number, fails before LanAuth
    /// is called.
    /// </summary>
    private static bool ValidateAuth(HttpContext ctx, string folderId, string method, string path)
    {
        var token = ctx.Request.Headers["X-Lan-Token"].FirstOrDefault();
        var timestampStr = ctx.Request.Headers["X-Lan-Timestamp"].FirstOrDefault();

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(timestampStr))
            return false;

        if (!long.TryParse(timestampStr, out var timestamp))
            return false;

        return LanAuth.ValidateToken(folderId, method, path, token, timestamp);
    }

    /// <summary>
    /// The match is case-insensitive at the start of the path or after either separator, so
    /// "a/.Vellator/x" and ".vellatorx" both match.
    /// </summary>
    private static bool IsServicePath(string relativePath)
    {
        return relativePath.StartsWith(".vellator", StringComparison.OrdinalIgnoreCase)
            || relativePath.Contains("/.vellator", StringComparison.OrdinalIgnoreCase)
            || relativePath.Contains("\\.vellator", StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            try
            {
                // Stopping is capped at five seconds and its errors are swallowed, so the app is
                // still disposed.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _app.StopAsync(stopCts.Token);
            }
            catch { /* best effort */ }

            await _app.DisposeAsync();
        }
    }
}
