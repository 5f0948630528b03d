/*
 * Injects transport faults into HTTP responses for QA runs on a loopback-only server. Evaluate
 * checks a flag, the environment name and listen URLs (which EffectiveListenUrls can gather)
 * before arming. Install parses the initial rules into a QaFaultState and adds middleware that
 * sends the admin path to HandleAdminAsync and every other request to QaFaultState.Match.
 * ApplyAsync then applies a matched rule: it delays the pipeline, discards the response and
 * aborts, or wraps the body in FaultBodyStream to stall or throttle it. Each rule object carries
 * its own Seen and Hits counters, so replacing the rule set starts all counts from zero.
 */
namespace VellaTor.Server;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// One injected transport fault for a URL-path prefix.
///
/// - <c>delay</c>: the server stalls before answering (timeout / lost link).
/// - <c>stallBody</c>: headers arrive, the body is held back.
/// - <c>throttle</c>: the body trickles at <c>bytesPerSecond</c> (degraded link).
/// - <c>lostResponse</c>: the handler runs, the response is discarded and the
///   connection aborted.
internal sealed class QaFaultRule
{
    /// <summary>
    /// Path prefix compared ignoring case; ParseRules requires it to start with '/', and Match
    /// skips an empty one.
    /// </summary>
    public string Prefix { get; set; } = "";
    /// <summary>
    /// When null or empty, the rule matches every method; otherwise the method is compared ignoring
    /// case.
    /// </summary>
    public string? Method { get; set; }
    /// <summary>
    /// One of "delay", "stallBody", "throttle" or "lostResponse", compared case-sensitively by
    /// ParseRules and ApplyAsync.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Used by delay and stallBody and clamped to 0..86,400 s; for stallBody, 0 or less means stall
    /// until the connection ends.
    /// </summary>
    public double Seconds { get; set; }
    /// <summary>
    /// Used only by throttle, where ParseRules requires a positive value.
    /// </summary>
    public int BytesPerSecond { get; set; }
    /// Let the first N matches on the prefix pass untouched.
    public int SkipFirst { get; set; }
    /// 0 = unlimited.
    public int MaxHits { get; set; }
    /// Values strictly between 0 and 1 apply the fault to that share of the matches.
    public double Probability { get; set; }
    /// <summary>
    /// Updated with Interlocked by Match and kept out of JSON; the read-only SeenCount and HitCount
    /// expose them in the admin listing.
    /// </summary>
    [JsonIgnore]
    internal int Seen;
    [JsonIgnore]
    internal int Hits;
    public int SeenCount => Volatile.Read(ref Seen);
    public int HitCount => Volatile.Read(ref Hits);
}

/// <summary>
/// Holds the active rule array. Replace swaps in a whole new array reference, so Match walks one
/// consistent snapshot even while the admin endpoint replaces rules.
/// </summary>
internal sealed class QaFaultState
{
    private QaFaultRule[] _rules = [];

    public IReadOnlyList<QaFaultRule> Rules => _rules;

    /// <summary>
    /// Copies into a fresh array, so later changes to the source sequence don't affect matching.
    /// </summary>
    public void Replace(IEnumerable<QaFaultRule> rules) =>
        Volatile.Write(ref _rules, rules.ToArray());

    /// <summary>
    /// Returns the first rule, in list order, whose prefix and method match and which passes its
    /// skip, probability and hit-limit checks; otherwise null.
    /// </summary>
    public QaFaultRule? Match(string path, string method, Func<double>? random = null)
    {
        foreach (var rule in Volatile.Read(ref _rules))
        {
            if (rule.Prefix.Length == 0
                || !path.StartsWith(rule.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (
                !string.IsNullOrEmpty(rule.Method)
                && !rule.Method.Equals(method, StringComparison.OrdinalIgnoreCase)
            )
            {
                continue;
            }

            // Seen counts every prefix and method match, including skipped ones and ones later
            // dropped by probability or MaxHits. With SkipFirst = 2, the first two matches pass
            // through and the third can fault.
            var seen = Interlocked.Increment(ref rule.Seen);
            if (seen <= rule.SkipFirst)
            {
                continue;
            }

            // A Probability of 0, 1 or out of range applies the fault every time; only 0 < p < 1
            // draws a number. For example, with 0.25 the fault fires when the draw is below 0.25.
            // The random parameter lets callers supply a fixed source.
            if (rule.Probability is > 0.0 and < 1.0)
            {
                random ??= Random.Shared.NextDouble;
                if (random() >= rule.Probability)
                {
                    continue;
                }
            }

            // With MaxHits = 1 and SkipFirst = 0, the first match faults and later ones pass; Hits
            // keeps counting, so HitCount can exceed MaxHits.
            if (rule.MaxHits > 0)
            {
                if (Interlocked.Increment(ref rule.Hits) > rule.MaxHits)
                {
                    continue;
                }
            }
            else
            {
                Interlocked.Increment(ref rule.Hits);
            }

            // A rule skipped at any step lets the loop go on, so a later rule with an overlapping
            // prefix can still apply.
            return rule;
        }

        return null;
    }
}

/// The localhost-only fault injector.
///
/// Disarmed unless <c>VELLATOR_QA_FAULTS=1</c> AND the effective listen
/// set is loopback-only. Exposing it over a real network interface would
/// make it a trivial DoS/sabotage tool.
internal static class QaFaultInjection
{
    /// <summary>
    /// ThrowIfSetInProduction checks both ArmEnvVar and RulesEnvVar.
    /// </summary>
    public const string ArmEnvVar = "VELLATOR_QA_FAULTS";
    public const string RulesEnvVar = "VELLATOR_QA_FAULT_RULES";
    /// <summary>
    /// Requests to exactly this path, ignoring case, go to the admin handler and are never matched
    /// against rules.
    /// </summary>
    public const string AdminPath = "/_qa/faults";

    /// Admin auth token.
    public const string TokenEnvVar = "VELLATOR_QA_FAULT_TOKEN";
    public const string TokenHeader = "X-QA-Fault-Token";

    /// The configured token, or a freshly generated one.
    public static string ResolveAdminToken(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        // 16 random bytes give a 32-character lowercase hex token; the value exists only in what
        // this returns and what Install is then given.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    /// Arm gate. Refuses unless the flag is exactly 1 and the environment is
    /// non-production with loopback-only listen and public URLs.
    public static QaFaultGateResult Evaluate(
        string? flag,
        string environmentName,
        IReadOnlyCollection<string> listenUrls,
        string? publicUrl,
        bool hasKestrelEndpointConfig,
        out string reason
    )
    {
        // A blank flag means the feature was not requested: Unarmed with an empty reason. Every
        // other failing check returns Refused with a message.
        reason = "";
        if (string.IsNullOrWhiteSpace(flag))
        {
            return QaFaultGateResult.Unarmed;
        }

        if (!string.Equals(flag, "1", StringComparison.Ordinal))
        {
            reason = "VELLATOR_QA_FAULTS must be exactly \"1\".";
            return QaFaultGateResult.Refused;
        }

        // Only the names "prod" and "production" are refused here; any other environment name
        // passes this check.
        if (
            environmentName.Equals("prod", StringComparison.OrdinalIgnoreCase)
            || environmentName.Equals("production", StringComparison.OrdinalIgnoreCase)
        )
        {
            reason = "refusing to arm in a production environment.";
            return QaFaultGateResult.Refused;
        }

        // Kestrel:Endpoints may bind a non-loopback interface even when the
        // listen URLs look safe.
        if (hasKestrelEndpointConfig)
        {
            reason =
                "refusing to arm: Kestrel:Endpoints configuration may bind a non-loopback address.";
            return QaFaultGateResult.Refused;
        }

        // An empty list is refused, not treated as all loopback. Every listed URL must then pass
        // IsLoopbackUrl, and the reason names the first one that fails.
        if (listenUrls.Count == 0)
        {
            reason =
                "refusing to arm: no explicit loopback listen URL (set ASPNETCORE_URLS=http://127.0.0.1:<port>).";
            return QaFaultGateResult.Refused;
        }

        foreach (var url in listenUrls)
        {
            if (!IsLoopbackUrl(url))
            {
                reason = $"refusing to arm: listen URL '{url}' is not loopback.";
                return QaFaultGateResult.Refused;
            }
        }

        // The publicly-reachable URL must be loopback too.
        if (!string.IsNullOrWhiteSpace(publicUrl) && !IsLoopbackUrl(publicUrl))
        {
            // A blank public URL skips this check.
            reason = $"refusing to arm: public URL '{publicUrl}' is not loopback.";
            return QaFaultGateResult.Refused;
        }

        return QaFaultGateResult.Armed;
    }

    /// <summary>
    /// getEnv is injected so the check can run against any environment source; blank values count
    /// as unset.
    /// </summary>
    public static void ThrowIfSetInProduction(Func<string, string?> getEnv)
    {
        if (
            !string.IsNullOrWhiteSpace(getEnv(ArmEnvVar))
            || !string.IsNullOrWhiteSpace(getEnv(RulesEnvVar))
        )
        {
            throw new InvalidOperationException(
                $"Production must not set {ArmEnvVar} or {RulesEnvVar} — they inject network faults (QA-only)."
            );
        }
    }

    /// <summary>
    /// Any of these headers on an admin request makes it answer 404, even from a loopback peer.
    /// </summary>
    private static readonly string[] ProxyHeaders =
    {
        "X-Forwarded-For",
        "Forwarded",
        "X-Real-IP",
        "CF-Connecting-IP",
        "True-Client-IP",
        "X-Forwarded-Host",
        "Via",
    };

    /// Unions the given arg/env listen URLs with the URLS environment value
    /// and the "urls"/"Urls" config keys, each split on ';'.
    public static List<string> EffectiveListenUrls(
        IEnumerable<string> argAndEnvUrls,
        Func<string, string?> getEnv,
        Func<string, string?> getConfig
    )
    {
        // Sources are appended without de-duplication or validation, so the same URL may appear
        // more than once.
        var all = new List<string>(argAndEnvUrls);
        foreach (var configValue in new[]
        {
            getEnv("URLS"),
            getConfig("urls"),
            getConfig("Urls"),
        })
        {
            if (!string.IsNullOrWhiteSpace(configValue))
            {
                all.AddRange(
                    configValue.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                );
            }
        }

        return all;
    }

    /// <summary>
    /// An empty sequence returns true.
    /// </summary>
    public static bool AllBoundAddressesLoopback(IEnumerable<string> addresses) =>
        addresses.All(IsLoopbackUrl);

    public static bool IsLoopbackUrl(string url)
    {
        // Relative or unparseable strings count as non-loopback.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Uri.Host keeps the [::1] brackets that IPAddress.TryParse rejects,
        // so strip them first.
        var host = uri.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ip)
            && System.Net.IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, so a rule is written as
    /// {"prefix":"/api","kind":"delay","seconds":5}.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static List<QaFaultRule> ParseRules(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<QaFaultRule>();
        }

        // Malformed JSON throws JsonException, and a JSON null becomes an empty list. Each rule is
        // then checked, and the first invalid one throws FormatException, so a set is accepted
        // whole or not at all.
        var rules = JsonSerializer.Deserialize<List<QaFaultRule>>(json, Json) ?? new List<QaFaultRule>();
        foreach (var rule in rules)
        {
            if (string.IsNullOrEmpty(rule.Prefix) || !rule.Prefix.StartsWith('/'))
            {
                throw new FormatException("fault rule needs a prefix starting with '/'.");
            }

            if (
                rule.Kind
                is not ("delay" or "stallBody" or "throttle" or "lostResponse")
            )
            {
                throw new FormatException($"unknown fault kind '{rule.Kind}'.");
            }

            if (rule.Kind == "throttle" && rule.BytesPerSecond <= 0)
            {
                throw new FormatException("throttle needs bytesPerSecond > 0.");
            }
        }

        return rules;
    }

    /// <summary>
    /// NaN becomes 0 and other values are clamped to 0..86,400 s; for example, -3 gives no delay
    /// and 100,000 gives one day.
    /// </summary>
    private static TimeSpan ClampSeconds(double seconds) => TimeSpan.FromSeconds(
        double.IsNaN(seconds) ? 0 : Math.Clamp(seconds, 0, 86_400)
    );

    /// <summary>
    /// The token bytes are computed once and captured by the middleware. Invalid initial rules
    /// throw out of Install. The middleware sees only requests that reach its position in the
    /// pipeline.
    /// </summary>
    public static QaFaultState Install(WebApplication app, string? initialRulesJson, string adminToken)
    {
        if (string.IsNullOrWhiteSpace(adminToken))
        {
            throw new ArgumentException("admin token required", nameof(adminToken));
        }

        var tokenBytes = Encoding.UTF8.GetBytes(adminToken);
        var state = new QaFaultState();
        state.Replace(ParseRules(initialRulesJson));

        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (path.Equals(AdminPath, StringComparison.OrdinalIgnoreCase))
            {
                await HandleAdminAsync(context, state, tokenBytes);
                return;
            }

            // Match updates the counters of any rule whose prefix and method fit, even when the
            // request then passes through untouched.
            var rule = state.Match(path, context.Request.Method);
            if (rule is null)
            {
                await next();
                return;
            }

            await ApplyAsync(context, next, rule);
        });

        return state;
    }

    private static async Task HandleAdminAsync(
        HttpContext context,
        QaFaultState state,
        byte[] tokenBytes
    )
    {
        // The admin gate refuses proxy signatures, connections from a
        // non-loopback peer and a wrong token, and answers 404 (looks absent)
        // rather than 401.
        var remote = context.Connection.RemoteIpAddress;
        var isProxied = ProxyHeaders.Any(h => context.Request.Headers.ContainsKey(h));
        // A missing header yields an empty string, which never equals the non-empty token;
        // FixedTimeEquals returns false when the lengths differ.
        var presented = Encoding.UTF8.GetBytes(
            context.Request.Headers[TokenHeader].ToString()
        );
        if (
            remote is null
            || !System.Net.IPAddress.IsLoopback(remote)
            || isProxied
            || !CryptographicOperations.FixedTimeEquals(presented, tokenBytes)
        )
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        try
        {
            // PUT or POST replaces the whole set with the body's rules, which are new objects with
            // zeroed counters. DELETE clears the set, and GET only reads it. All three then fall
            // through to return the current rules.
            if (HttpMethods.IsPut(context.Request.Method) || HttpMethods.IsPost(context.Request.Method))
            {
                using var reader = new StreamReader(context.Request.Body);
                var body = await reader.ReadToEndAsync();
                state.Replace(ParseRules(body));
            }
            else if (HttpMethods.IsDelete(context.Request.Method))
            {
                state.Replace(Array.Empty<QaFaultRule>());
            }
            else if (!HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Bad JSON or an invalid rule leaves the previous set active and returns 400 with the
            // exception message.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync(ex.Message);
            return;
        }

        // The listing includes each rule's seenCount and hitCount.
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(
            JsonSerializer.Serialize(state.Rules, Json)
        );
    }

    private static async Task ApplyAsync(HttpContext context, Func<Task> next, QaFaultRule rule)
    {
        // The delay and the stall both observe the request-abort token, so a client disconnect
        // ends them early.
        var ct = context.RequestAborted;
        try
        {
            switch (rule.Kind)
            {
                case "delay":
                    // Server-side stall before any of the handler runs:
                    // client sees TCP connect + silence until its timeout.
                    await Task.Delay(ClampSeconds(rule.Seconds), ct);
                    // Zero seconds delays nothing, and the handler then runs normally.
                    await next();
                    break;

                case "lostResponse":
                    // Handler runs and commits its side effects, but the
                    // response stream is a black hole; the connection is
                    // aborted after the handler returns. Client observes a
                    // transport failure with the server-side state changed.
                    var original = context.Response.Body;
                    context.Response.Body = Stream.Null;
                    try
                    {
                        await next();
                    }
                    finally
                    {
                        // Restored in finally so outer middleware sees the real stream even when
                        // the handler throws; the abort runs only after a normal return.
                        context.Response.Body = original;
                    }

                    context.Abort();
                    break;

                case "stallBody":
                case "throttle":
                    // stallBody: flush the headers, then hold the rest of the
                    // body back for `seconds` (0 = forever, until the connection
                    // dies). throttle: pace every body write at bytesPerSecond.
                    var outer = context.Response.Body;
                    var wrapped = new FaultBodyStream(outer, context, rule);
                    context.Response.Body = wrapped;
                    try
                    {
                        await next();
                        // If the handler wrote nothing, WriteAsync never stalled, so the stall
                        // starts here to flush headers and still hold the body back.
                        if (rule.Kind == "stallBody" && !wrapped.Stalled)
                        {
                            await wrapped.StallAsync(ct);
                        }
                    }
                    finally
                    {
                        context.Response.Body = outer;
                    }

                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Client hung up or the server is shutting down — expected, not
            // a server fault.
        }
    }

    /// <summary>
    /// Write-only wrapper. In stallBody mode the first write triggers one stall and later writes
    /// pass through; in throttle mode each write is cut into paced slices.
    /// </summary>
    private sealed class FaultBodyStream : Stream
    {
        private readonly Stream _inner;
        private readonly HttpContext _context;
        private readonly QaFaultRule _rule;

        /// <summary>
        /// Set at the start of StallAsync, so later writes and ApplyAsync skip a second stall.
        /// </summary>
        public bool Stalled { get; private set; }

        public FaultBodyStream(Stream inner, HttpContext context, QaFaultRule rule)
        {
            _inner = inner;
            _context = context;
            _rule = rule;
        }

        public async Task StallAsync(CancellationToken ct)
        {
            Stalled = true;
            // Sending the headers first lets the client see a status and headers while the body is
            // withheld.
            await _context.Response.StartAsync(ct);
            // Seconds of 0 or less waits with no timeout, until either token cancels.
            var stall = _rule.Seconds > 0 ? ClampSeconds(_rule.Seconds) : Timeout.InfiniteTimeSpan;
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct, _context.RequestAborted);
            await Task.Delay(stall, bounded.Token);
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default
        )
        {
            if (_rule.Kind == "stallBody")
            {
                if (!Stalled)
                {
                    await StallAsync(cancellationToken);
                }

                // Only reached when the stall window elapsed with the handler
                // still writing: release the remainder normally.
                await _inner.WriteAsync(buffer, cancellationToken);
                // The stallBody path ends here, so no pacing applies to it.
                return;
            }

            // throttle: 10 writes per second at bytesPerSecond/10 bytes each,
            // clamped up to one byte per slice for very low rates.
            var slice = Math.Max(1, _rule.BytesPerSecond / 10);
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _context.RequestAborted
            );
            var ct = bounded.Token;
            var offset = 0;
            // Example: 1000 B/s gives 100-byte slices, so a 250-byte write goes out as 100, 100
            // and 50 bytes with 0.1, 0.1 and 0.05 s pauses, 0.25 s in all. At 5 B/s the slice is 1
            // byte with a 0.2 s pause after each.
            while (offset < buffer.Length)
            {
                var n = Math.Min(slice, buffer.Length - offset);
                await _inner.WriteAsync(buffer.Slice(offset, n), ct);
                await _inner.FlushAsync(ct);
                // The pause scales with the bytes actually sent, so a short final slice waits
                // proportionally less.
                await Task.Delay(TimeSpan.FromSeconds((double)n / _rule.BytesPerSecond), ct);
                offset += slice;
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Synchronous writes block on the async path, including its stalls and pauses.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// Flushes pass straight through without pacing.
        /// </summary>
        public override Task FlushAsync(CancellationToken cancellationToken) =>
            _inner.FlushAsync(cancellationToken);

        public override void Flush() => _inner.Flush();

        /// <summary>
        /// Non-readable and non-seekable: reads, seeks, SetLength, Length and Position all throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
