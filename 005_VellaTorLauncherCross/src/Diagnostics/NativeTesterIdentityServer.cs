using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Remembers accepted challenges so each one is accepted once within a 20-minute window, holding at
/// most 2048 entries.
/// </summary>
internal sealed class NativeTesterChallengeCache
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);
    private const int Capacity = 2048;
    private readonly Dictionary<string, DateTimeOffset> _used = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order, oldest first, drives eviction; each item keeps the timestamp it was added
    /// with.
    /// </summary>
    private readonly Queue<(string Challenge, DateTimeOffset UsedAt)> _order = new();

    internal bool TryUse(string challenge, DateTimeOffset now)
    {
        // Drops the oldest entries while they are expired or the set is full. With 2048 live
        // entries, one is dequeued, leaving 2047, so the new challenge brings the count back to
        // 2048.
        while (_order.Count > 0 && (_order.Peek().UsedAt <= now - Lifetime || _used.Count >= Capacity))
        {
            var expired = _order.Dequeue();
            // Removes the dictionary entry only when its stored timestamp matches this queue item.
            if (_used.TryGetValue(expired.Challenge, out var usedAt) && usedAt == expired.UsedAt)
            {
                _used.Remove(expired.Challenge);
            }
        }

        // A duplicate still inside the window is refused, and the caller answers it with 409.
        if (!_used.TryAdd(challenge, now)) return false;
        _order.Enqueue((challenge, now));
        return true;
    }
}

internal sealed class NativeTesterIdentityServer
{
    private const string Route = "/native-tester/identity";
    private const string ManualRoute = "/native-tester/manual-transfer";
    private const string KeyHeader = "X-VellaTor-Tester-Key";
    private readonly string _profilePath;
    private readonly int _port;
    private readonly byte[] _key;
    private readonly DateTimeOffset _processStartedAtUtc;
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly HttpListener _listener = new();
    private readonly NativeTesterChallengeCache _usedChallenges = new();

    private NativeTesterIdentityServer(
        IClassicDesktopStyleApplicationLifetime desktop,
        string profilePath,
        int port,
        byte[] key)
    {
        _desktop = desktop;
        _profilePath = profilePath;
        _port = port;
        _key = key;
        // The process start time is captured once and passed into every proof the window builds.
        using var current = Process.GetCurrentProcess();
        _processStartedAtUtc = current.StartTime.ToUniversalTime();
    }

    internal static NativeTesterIdentityServer? TryStart(
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(out var profilePath, out var port, out var key))
        {
            return null;
        }

        var server = new NativeTesterIdentityServer(desktop, profilePath, port, key);
        try
        {
            // Binding to the explicit loopback address keeps the listener off other interfaces;
            // ValidateRequest also rejects any non-loopback remote address.
            server._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            server._listener.Start();
            // The accept loop runs in the background, so TryStart returns as soon as the listener
            // is up.
            _ = server.ListenAsync();
            return server;
        }
        catch
        {
            // Cleanup also zeroes the key array taken from configuration.
            server.Stop();
            return null;
        }
    }

    internal void Stop()
    {
        try { _listener.Stop(); } catch { }
        try { _listener.Close(); } catch { }
        // Clears the key in place, so the caller must not reuse this array after Stop.
        CryptographicOperations.ZeroMemory(_key);
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Once the listener is stopped, this call throws and the loop ends.
                context = await _listener.GetContextAsync();
            }
            catch
            {
                break;
            }

            // Requests are awaited one at a time, so the challenge cache is never entered by two
            // requests at once from this loop.
            await HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var decision = ValidateRequest(
                request.HttpMethod,
                request.Url?.AbsolutePath,
                request.Url?.Query,
                request.Headers.GetValues(KeyHeader),
                request.RemoteEndPoint?.Address,
                _key,
                request.HasEntityBody);
            if (decision != NativeTesterRequestDecision.Accepted)
            {
                // The status code reports which check failed; the body is always the same ok:false
                // document.
                await WriteAsync(context, decision switch
                {
                    NativeTesterRequestDecision.WrongRoute => 404,
                    NativeTesterRequestDecision.WrongMethod => 405,
                    NativeTesterRequestDecision.InvalidBody => 400,
                    NativeTesterRequestDecision.InvalidChallenge => 400,
                    _ => 403,
                }, null);
                return;
            }

            // Runtime options are read again so that a changed profile, port or key makes this
            // server refuse requests, even though its listener is still bound.
            if (!LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(
                    out var activeProfile,
                    out var activePort,
                    out var activeKey)
                || !string.Equals(_profilePath, activeProfile, StringComparison.Ordinal)
                || activePort != _port
                || !CryptographicOperations.FixedTimeEquals(_key, activeKey))
            {
                await WriteAsync(context, 403, null);
                return;
            }

            // ValidateRequest has already required exactly one well-formed challenge, so the value
            // is present here.
            var challenge = System.Web.HttpUtility.ParseQueryString(request.Url!.Query)["challenge"]!;
            // The challenge is used up before the proof is built, so a request that later gets 409
            // for a missing proof cannot be replayed either.
            if (!_usedChallenges.TryUse(challenge, DateTimeOffset.UtcNow))
            {
                await WriteAsync(context, 409, null);
                return;
            }
            if (string.Equals(request.Url.AbsolutePath, ManualRoute, StringComparison.Ordinal))
            {
                var transferId = System.Web.HttpUtility.ParseQueryString(request.Url.Query)["transferId"]!;
                // The window is read and called on the UI thread. If the main window is not a
                // MainWindow, the result is null and the reply is 409.
                var manual = await Dispatcher.UIThread.InvokeAsync(async () =>
                    _desktop.MainWindow is MainWindow window
                        ? await window.GetNativeTesterManualProofAsync(challenge, _profilePath, _processStartedAtUtc, transferId)
                        : null);
                await WriteAsync(context, manual is null ? 409 : 200, manual?.Proof, manual?.Product);
                return;
            }

            var proof = await Dispatcher.UIThread.InvokeAsync(async () =>
                _desktop.MainWindow is MainWindow window
                    ? await window.GetNativeTesterIdentityProofAsync(challenge, _profilePath, _processStartedAtUtc)
                    : null);
            await WriteAsync(context, proof is null ? 409 : 200, proof);
        }
        catch
        {
            // Writing may fail again, for example when the response is already closed, so that
            // failure is swallowed.
            try { await WriteAsync(context, 500, null); } catch { }
        }
    }

    internal static NativeTesterRequestDecision ValidateRequest(
        string? method,
        string? path,
        string? query,
        string[]? presentedKeys,
        IPAddress? remoteAddress,
        byte[] expectedKey,
        bool hasEntityBody = false)
    {
        // Route is checked first, then method, body, query shape and finally caller and key, so an
        // unknown path gets 404 before any key check.
        var manual = string.Equals(path, ManualRoute, StringComparison.Ordinal);
        if (!manual && !string.Equals(path, Route, StringComparison.Ordinal)) return NativeTesterRequestDecision.WrongRoute;
        if (!string.Equals(method, "GET", StringComparison.Ordinal)) return NativeTesterRequestDecision.WrongMethod;
        if (hasEntityBody) return NativeTesterRequestDecision.InvalidBody;
        var query_ = System.Web.HttpUtility.ParseQueryString(query ?? string.Empty);
        var challenge = query_["challenge"];
        // Count is the number of distinct query names: one for the identity route, two for the
        // manual route with a transferId. GetValues catches a repeated challenge, such as
        // challenge=a&challenge=b. The challenge must decode exactly like a 32-byte key.
        if (query_.Count != (manual && query_["transferId"] != null ? 2 : 1)
            || query_.GetValues("challenge") is not { Length: 1 }
            || challenge is not { Length: 43 }
            || !TryDecodeKey(challenge, out _)
            || (!manual && query_["transferId"] != null)
            || (manual && query_["transferId"] != null
                && (query_.GetValues("transferId") is not { Length: 1 }
                    || !IsValidTransferId(query_["transferId"]!))))
        {
            return NativeTesterRequestDecision.InvalidChallenge;
        }
        // The presented key must arrive in exactly one header value and decode to 32 bytes. It is
        // compared in constant time.
        if (remoteAddress is null
            || !IPAddress.IsLoopback(remoteAddress)
            || presentedKeys is not { Length: 1 }
            || !TryDecodeKey(presentedKeys[0], out var presentedKey)
            || !CryptographicOperations.FixedTimeEquals(expectedKey, presentedKey))
        {
            return NativeTesterRequestDecision.Forbidden;
        }
        return NativeTesterRequestDecision.Accepted;
    }

    /// <summary>
    /// Accepts 1 to 128 characters from ASCII letters, digits, hyphen and underscore.
    /// </summary>
    internal static bool IsValidTransferId(string transferId) =>
        transferId is { Length: > 0 and <= 128 }
        && transferId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static bool TryDecodeKey(string encoded, out byte[] key)
    {
        key = [];
        // Forty-three unpadded base64url characters carry 258 bits, enough for 32 bytes.
        if (encoded.Length != 43 || encoded.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            return false;
        }

        try
        {
            // Appending one "=" turns the text into 44 standard base64 characters, which decode to
            // 33 minus 1, that is 32, bytes.
            key = Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/') + "=");
            // Re-encoding and comparing rejects texts whose last character sets unused low bits,
            // so each key has only one accepted spelling.
            return key.Length == 32
                   && string.Equals(
                       Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                       encoded,
                       StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Web defaults give the response properties camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static async Task WriteAsync(
        HttpListenerContext context,
        int status,
        NativeTesterIdentityProof? proof,
        NativeTesterManualProduct? product = null)
    {
        // A null proof yields the fixed ok:false body. The product is included only for manual
        // transfers.
        var body = proof is null ? System.Text.Encoding.UTF8.GetBytes("{\"ok\":false}")
            : product is null ? JsonSerializer.SerializeToUtf8Bytes(new { ok = true, proof }, Json)
            : JsonSerializer.SerializeToUtf8Bytes(new { ok = true, proof, product }, Json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        // The length is set before the body is written, so the response is sent with a fixed
        // length rather than chunked.
        context.Response.ContentLength64 = body.Length;
        context.Response.Headers["Cache-Control"] = "no-store";
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

}
