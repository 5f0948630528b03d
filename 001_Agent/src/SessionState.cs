using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using Sentry;

// Per-device session state and small helper types shared across the agent's
// CLI paths and the relay-mode loop. They are per-process singletons.

internal sealed record AgentAuthSession(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string? DeviceId = null,
    string? OwnerUserId = null,
    string? ServerUrl = null
);

internal sealed record AgentDeviceRegistrationResponse(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string RegisteredAtUtc,
    string LastSeenAtUtc,
    bool Revoked,
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc
);

// ===========================================================================
// Routes requests that carry a credential (auth headers, cookies or an
// /auth/ path) through the primary handler with redirects disabled, so a
// credential is never replayed to a redirect target. Every other request
// goes through the fallback handler.
// ===========================================================================
internal sealed class AgentCredentialAwareRelayHandler : DelegatingHandler
{
    private readonly HttpMessageInvoker _fallbackInvoker;

    internal AgentCredentialAwareRelayHandler(
        HttpMessageHandler primaryHandler,
        HttpMessageHandler fallbackHandler) : base(primaryHandler)
    {
        // Redirects are switched off only for these two handler types. Any other primary handler
        // keeps its own redirect setting, so credentialed requests through it may still follow
        // redirects.
        if (primaryHandler is HttpClientHandler httpClientHandler)
        {
            httpClientHandler.AllowAutoRedirect = false;
        }
        else if (primaryHandler is SocketsHttpHandler socketsHttpHandler)
        {
            socketsHttpHandler.AllowAutoRedirect = false;
        }

        _fallbackInvoker = new HttpMessageInvoker(fallbackHandler);
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
        => CarriesCredential(request)
            ? base.SendAsync(request, cancellationToken)
            : _fallbackInvoker.SendAsync(request, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The invoker was built with only a handler, so disposing it also disposes the
            // fallback handler. The primary handler is disposed by the base class.
            _fallbackInvoker.Dispose();
        }

        base.Dispose(disposing);
    }

    private static bool CarriesCredential(HttpRequestMessage request)
    {
        // A request counts as credentialed if any one of these headers is present, whatever its
        // value.
        if (request.Headers.Contains("Authorization")
            || request.Headers.Contains("X-Api-Token")
            || request.Headers.Contains("Cookie"))
        {
            return true;
        }

        Uri? uri = request.RequestUri;
        // Relative or missing URIs are never treated as auth paths. The match is case-insensitive,
        // so "/AUTH/login" also goes through the primary handler.
        return uri is not null
            && uri.IsAbsoluteUri
            && uri.AbsolutePath.StartsWith("/auth/", StringComparison.OrdinalIgnoreCase);
    }
}

// Back-off windows for remote-connect token renewal.
internal sealed class RemoteConnectRenewalBackoff
{
    public string? FailedForcedToken { get; set; }
    /// <summary>
    /// MinValue means the window lies in the past, so no back-off is in effect until the value is
    /// set.
    /// </summary>
    public DateTimeOffset NetworkUntil { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset UnrenewableUntil { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset FailedForcedUntil { get; set; } = DateTimeOffset.MinValue;
}

internal sealed record AgentAuthSessionResponse(
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc
);

// Cursor-based change wake-up: whether a change landed past the agent's
// cursor, and the cursor to ask from next time.
internal sealed class ChangeWaitResponse
{
    public bool Changed { get; set; }
    public long Cursor { get; set; }
}

// Per-watch-root "upload in progress" latch. FileSystemWatcher fires many
// events while a watched file is being written; this collapses that churn:
// the first event for a root starts one upload task, and every event that
// lands while it runs just sets a "dirty" flag instead of starting another.
//
// Stored in a concurrent dictionary and kept around even after the gate
// releases (entries are tiny - two ints each).
internal sealed class WatcherUploadGate
{
    // Interlocked flags so the FileSystemWatcher event thread can mark a root
    // dirty without taking a lock the upload task also takes.
    public int Running; // 0/1 - is an upload pass in progress for this root?
    /// <summary>
    /// Every read and write of these flags is meant to go through Interlocked, so the event thread
    /// and the upload task see each other's updates.
    /// </summary>
    public int Dirty;   // 0/1 - did another event arrive while one is running?

    /// <summary>
    /// Keyed by watch root; an entry is created on first use and never removed here.
    /// </summary>
    public static readonly ConcurrentDictionary<string, WatcherUploadGate> All =
        new ConcurrentDictionary<string, WatcherUploadGate>();
}

// Bounds concurrent watcher-triggered uploads. Limits can be overridden via
// environment variables; out-of-range values fall back to the defaults.
internal static class WatcherUploadThrottle
{
    public static int InFlight;

    /// <summary>
    /// Missing, non-numeric or out-of-range values all yield the default. For example, "0" or "abc"
    /// for concurrency gives 6, and "65" also gives 6.
    /// </summary>
    static int ReadInt(string key, int def, int min, int max)
    {
        if (int.TryParse(Environment.GetEnvironmentVariable(key), out int v) && v >= min && v <= max)
        {
            return v;
        }

        return def;
    }

    public static readonly int Concurrency =
        ReadInt("VELLATOR_WATCHER_UPLOAD_CONCURRENCY", 6, 1, 64);

    /// <summary>
    /// The initial and maximum counts are both Concurrency, so a Release beyond the acquired slots
    /// throws SemaphoreFullException instead of raising the limit.
    /// </summary>
    public static readonly SemaphoreSlim Gate = new SemaphoreSlim(Concurrency, Concurrency);

    /// <summary>
    /// The floor is 2, so a value of 1 from the environment falls back to 20.
    /// </summary>
    public static readonly int OverflowThreshold =
        ReadInt("VELLATOR_WATCHER_UPLOAD_OVERFLOW", 20, 2, 100000);
}

internal sealed class ParallelDownloadFallbackException : Exception
{
    public ParallelDownloadFallbackException(string message) : base(message)
    {
    }

    public ParallelDownloadFallbackException(string message, Exception inner) : base(message, inner)
    {
    }
}

internal sealed class StagedBlobMissingException : HttpRequestException
{
    /// <summary>
    /// The status code is fixed to NotFound, so callers can tell a missing staged blob from other
    /// download failures by type or by StatusCode.
    /// </summary>
    public StagedBlobMissingException(string body)
        : base("Download failed: HTTP 404: " + body, null, HttpStatusCode.NotFound)
    {
    }
}

// Writes everything to two writers (e.g. the console and the log file).
internal sealed class TeeTextWriter(TextWriter first, TextWriter second) : TextWriter
{
    /// <summary>
    /// The encoding is reported from the first writer only; the second writer encodes with its own.
    /// </summary>
    public override System.Text.Encoding Encoding => first.Encoding;

    /// <summary>
    /// TextWriter routes the other Write overloads it does not override down to this per-character
    /// method, so both writers receive all output.
    /// </summary>
    public override void Write(char value)
    {
        first.Write(value);
        second.Write(value);
    }

    public override void WriteLine(string? value)
    {
        first.WriteLine(value);
        second.WriteLine(value);
    }

    public override void Flush()
    {
        first.Flush();
        second.Flush();
    }
}

// File sink with size cap + timestamped lines, used as the agent's log backend.
//
// Timestamps are ISO-8601 UTC ("2026-05-03T15:26:13.842Z ") and are written
// when the first character of a line arrives. Lines are flushed on every
// newline; when the file reaches the size cap it is rotated, shifting .N to
// .(N+1) and dropping the oldest generation.
internal sealed class TimestampingRotatingFileWriter : TextWriter
{
    readonly string _path;
    readonly long _maxBytes;
    readonly int _maxGenerations;
    FileStream _stream;
    StreamWriter _writer;
    readonly object _gate = new();
    bool _atLineStart = true; // the next char begins a line needing a stamp

    public TimestampingRotatingFileWriter(string path, long maxBytes, int maxGenerations)
    {
        _path = path;
        // Caps below 1 KiB are raised to 1024 bytes. For example, a maxBytes of 500 rotates at
        // 1024. Zero or negative generation counts become 1.
        _maxBytes = maxBytes < 1024 ? 1024 : maxBytes;
        _maxGenerations = maxGenerations < 1 ? 1 : maxGenerations;
        OpenAppend();
    }

    void OpenAppend()
    {
        // FileShare.ReadWrite lets other processes read or tail the log while it is open for
        // append.
        _stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(_stream) { AutoFlush = false };
    }

    public override System.Text.Encoding Encoding => _writer.Encoding;

    static string Stamp()
    {
        // "2026-05-03T15:26:13.842Z " - UTC, sub-second, fixed width, trailing
        // space to visually separate from the message body.
        return System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ ", System.Globalization.CultureInfo.InvariantCulture);
    }

    public override void WriteLine(string? value)
    {
        lock (_gate)
        {
            try
            {
                // A partially written line already carries its stamp.
                if (_atLineStart)
                {
                    _writer.Write(Stamp());
                }
                // The stamp is written before the null or empty check, so even WriteLine(null)
                // produces a stamped empty line.
                if (!string.IsNullOrEmpty(value)) _writer.Write(value);
                _writer.Write('\n');
                // Flushing before the position check makes _stream.Position reflect the bytes just
                // written.
                _writer.Flush();
                _atLineStart = true;

                // The size is checked only after a whole line is written, so a file can exceed the
                // cap by up to one line before it rotates.
                if (_stream.Position >= _maxBytes) RotateLocked();
            }
            catch
            {
                // Log-write failures must never crash the agent.
            }
        }
    }

    public override void Write(char value)
    {
        lock (_gate)
        {
            try
            {
                WriteCharLocked(value);
                if (value == '\n') _writer.Flush();
            }
            catch
            {
            }
        }
    }

    public override void Write(string? value)
    {
        // A null or empty string writes nothing and leaves the line-start state unchanged, so no
        // stray stamp is emitted.
        if (string.IsNullOrEmpty(value)) return;
        lock (_gate)
        {
            try
            {
                // Go char-by-char so _atLineStart tracking rides alongside.
                bool sawNewline = false;
                foreach (char c in value)
                {
                    WriteCharLocked(c);
                    if (c == '\n') sawNewline = true;
                }
                if (sawNewline) _writer.Flush();
            }
            catch
            {
            }
        }
    }

    void WriteCharLocked(char c)
    {
        // A line-start '\r' or '\n' does not trigger a stamp. Blank lines written through Write
        // therefore carry no timestamp, but WriteLine stamps even an empty line.
        if (_atLineStart && c != '\n' && c != '\r')
        {
            _writer.Write(Stamp());
            _atLineStart = false;
        }
        _writer.Write(c);
        if (c == '\n')
        {
            _atLineStart = true;
            // Flush on every newline so the file keeps up with the console.
            _writer.Flush();

            if (_stream.Position >= _maxBytes) RotateLocked();
        }
    }

    void RotateLocked()
    {
        try
        {
            _writer.Flush();
            _writer.Dispose();
        }
        catch
        {
        }

        try
        {
            ShiftLogGenerations(_path, _maxGenerations);
        }
        catch
        {
        }

        OpenAppend();
        _atLineStart = true;
    }

    internal static void ShiftLogGenerations(string logPath, int maxGenerations)
    {
        // With one generation, only .1 is kept: the loop body never runs, and the live log simply
        // replaces .1.
        if (maxGenerations < 1) maxGenerations = 1;
        string oldestPath = $"{logPath}.{maxGenerations}";
        try
        {
            if (File.Exists(oldestPath)) File.Delete(oldestPath);
        }
        catch
        {
        }

        // Shift from the highest generation down so no file is overwritten before it moves. For
        // example, with maxGenerations 3: delete .3, move .2 to .3, move .1 to .2, then the live
        // log becomes .1.
        for (int i = maxGenerations - 1; i >= 1; i--)
        {
            string src = $"{logPath}.{i}";
            string dst = $"{logPath}.{i + 1}";
            try
            {
                if (File.Exists(src))
                {
                    // File.Move without the overwrite flag throws if the destination exists, so
                    // the destination is cleared first.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(src, dst);
                }
            }
            catch
            {
            }
        }

        try
        {
            if (File.Exists(logPath))
            {
                string firstGen = logPath + ".1";
                // Same rule as above. .1 should already be gone after the loop, but it is removed
                // again in case the loop's move failed.
                if (File.Exists(firstGen)) File.Delete(firstGen);
                File.Move(logPath, firstGen);
            }
        }
        catch
        {
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            try
            {
                _writer.Flush();
            }
            catch
            {
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                try
                {
                    _writer.Flush();
                    _writer.Dispose();
                }
                catch
                {
                }
            }
        }
        base.Dispose(disposing);
    }
}
