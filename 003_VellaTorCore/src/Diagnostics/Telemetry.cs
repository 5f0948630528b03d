using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using Sentry;
using Sentry.Protocol.Envelopes;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Error and notice reporting shared by the agent, the launcher and the relay. Remote reporting
/// (Sentry) stays off unless a DSN is configured and the user's consent allows it; every capture is
/// also written to <see cref="LocalDiagSink"/> so local diagnostics keep working when it is off.
/// Notices pass through the known-state, informational, disk-space and transient-network
/// classifiers before they may become a remote event, so recurring states cost a breadcrumb, not
/// an issue per observation.
/// </summary>
public static class Telemetry
{
    /// <summary>Environment variable holding the Sentry DSN; without it nothing leaves the machine.</summary>
    public const string DsnVariable = "VELLATOR_SENTRY_DSN";
    public const string EnvironmentVariable = "VELLATOR_SENTRY_ENVIRONMENT";

    /// <summary>Coarse class of a log line, used to keep fatal lines when buffers overflow.</summary>
    public enum LogClass
    {
        Info = 0,
        Warning = 1,
        ErrorLine = 2,
        FatalErrorLine = 3,
    }

    private const int MaxMessageLength = 4096;
    private static readonly TimeSpan NoticeRepeatWindow = TimeSpan.FromMinutes(10);
    private const int MaxRememberedNotices = 512;

    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly long ProcessStampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly TransientNetworkEpisodes NetworkEpisodes = new(() => Clock.ElapsedMilliseconds);
    private static readonly KnownStateNoticeThrottle KnownStates = new(() => Clock.ElapsedMilliseconds);
    private static readonly DiskSpaceTelemetryEpisodes DiskEpisodes = new();
    private static readonly Dictionary<string, long> LastNoticeAt = new(StringComparer.Ordinal);

    private static string _role = "process";
    private static bool _initialized;
    private static bool _dsnConfigured;
    // A host that initialized Sentry itself (the relay) has no consent step, so consent defaults on.
    private static volatile bool _consent = true;
    private static long _configurationEpoch;
    private static volatile bool _blockNoticeCaptured;
    private static ConsentAwareSentryTransport? _transport;
    private static IDisposable? _sdk;

    /// <summary>Receives one line per capture, breadcrumb and state change for the local diagnostics log.</summary>
    public static Action<string>? LocalDiagSink { get; set; }

    /// <summary>True while captures may leave the machine.</summary>
    public static bool IsEnabled => _consent && SentrySdk.IsEnabled;

    /// <summary>
    /// Starts remote reporting for <paramref name="role"/> when a DSN is configured. The agent
    /// follows the launcher's consent handoff; other roles start from <paramref name="enabled"/>.
    /// </summary>
    public static void Init(string role, bool enabled)
    {
        var dsn = Environment.GetEnvironmentVariable(DsnVariable);
        bool agentHandoff;
        lock (Gate)
        {
            if (_initialized) return;
            _initialized = true;
            _role = string.IsNullOrWhiteSpace(role) ? "process" : role.Trim();
            _dsnConfigured = !string.IsNullOrWhiteSpace(dsn);
            var handoff = DiagnosticsConsentHandoff.ConfigureAgentFromEnvironment();
            agentHandoff = handoff.Configured && !DiagnosticsConsentHandoff.LauncherContextInitialized;
            _consent = enabled && (!agentHandoff || handoff.Enabled);
            _configurationEpoch++;
        }

        if (agentHandoff)
        {
            DiagnosticsConsentHandoff.AgentConsentChanged += snapshot => SetEnabled(snapshot.Enabled);
            DiagnosticsConsentHandoff.StartAgentConsentMonitoring();
        }

        if (!_dsnConfigured)
        {
            WriteLocal("[telemetry] remote reporting off: no " + DsnVariable);
            return;
        }

        try
        {
            _sdk = SentrySdk.Init(options =>
            {
                options.Dsn = dsn!.Trim();
                options.Release = $"vellator-{_role}@{ClientVersionInfo.Version}";
                options.Environment = Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } environment
                    ? environment
                    : "production";
                options.SendDefaultPii = false;
                options.IsEnvironmentUser = false;
                options.AutoSessionTracking = false;
                options.IsGlobalModeEnabled = true;
                options.MaxBreadcrumbs = 100;
                // Events produced while consent is off (for example by the SDK's own hooks) are
                // dropped before they are queued.
                options.SetBeforeSend(sentryEvent => _consent ? sentryEvent : null);
                var transport = new ConsentAwareSentryTransport(options);
                _transport = transport;
                options.Transport = transport;
            });
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("role", _role);
                scope.SetTag("platform", ClientVersionInfo.Platform);
                scope.SetTag("commit", ClientVersionInfo.GitSha);
            });
            WriteLocal("[telemetry] " + StatusSummary());
        }
        catch (Exception ex)
        {
            WriteLocal("[telemetry] remote reporting could not start: " + ex.GetType().Name);
        }
    }

    /// <summary>Applies a consent change; turning it off also aborts sends already in flight.</summary>
    public static void SetEnabled(bool enabled)
    {
        bool changed;
        lock (Gate)
        {
            changed = _consent != enabled;
            _consent = enabled;
            if (changed) _configurationEpoch++;
        }
        if (!enabled) _transport?.CancelInFlight();
        if (changed) WriteLocal("[telemetry] consent " + (enabled ? "on" : "off"));
    }

    /// <summary>One line describing the reporting state, for startup logs.</summary>
    public static string StatusSummary() =>
        $"role={_role} dsn={(_dsnConfigured ? "configured" : "none")} consent={(_consent ? "on" : "off")} " +
        $"sdk={(SentrySdk.IsEnabled ? "on" : "off")} version={ClientVersionInfo.Version} commit={ClientVersionInfo.GitSha}";

    /// <summary>
    /// Checks in the background that the configured ingest host answers, and reports the result
    /// through <paramref name="report"/>. Nothing is sent when reporting is off.
    /// </summary>
    public static void StartIngestProbe(Action<string> report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var dsn = Environment.GetEnvironmentVariable(DsnVariable);
        if (!IsEnabled || !Uri.TryCreate(dsn?.Trim(), UriKind.Absolute, out var dsnUri))
        {
            SafeReport(report, "ingest probe skipped: remote reporting off");
            return;
        }

        var probeUri = new UriBuilder(dsnUri.Scheme, dsnUri.Host, dsnUri.Port).Uri;
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var request = new HttpRequestMessage(HttpMethod.Head, probeUri);
                var started = Stopwatch.GetTimestamp();
                using var response = await client.SendAsync(request).ConfigureAwait(false);
                var elapsed = Stopwatch.GetElapsedTime(started);
                SafeReport(report, $"ingest probe: {probeUri.Host} answered HTTP {(int)response.StatusCode} in {elapsed.TotalMilliseconds:0} ms");
            }
            catch (Exception ex)
            {
                SafeReport(report, $"ingest probe: {probeUri.Host} unreachable ({ex.GetType().Name})");
            }
        });
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> for queued events to be sent.</summary>
    public static void Flush(int timeoutMs)
    {
        if (!SentrySdk.IsEnabled) return;
        try { SentrySdk.Flush(TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs))); }
        catch (Exception ex) { WriteLocal("[telemetry] flush failed: " + ex.GetType().Name); }
    }

    /// <summary>Reports a failure; returns the remote event id, or <see cref="SentryId.Empty"/> when nothing was sent.</summary>
    public static SentryId CaptureError(string message, Exception? exception)
    {
        var text = Bound(ScrubText(message));
        WriteLocal(exception is null
            ? "[telemetry] error: " + text
            : $"[telemetry] error: {text} ({exception.GetType().Name}: {Bound(ScrubText(exception.Message))})");
        if (!IsEnabled) return SentryId.Empty;
        try
        {
            if (exception is null)
                return SentrySdk.CaptureMessage(text, scope => scope.SetTag("role", _role), SentryLevel.Error);
            return SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag("role", _role);
                scope.SetExtra("context", text);
            });
        }
        catch (Exception ex)
        {
            WriteLocal("[telemetry] error capture failed: " + ex.GetType().Name);
            return SentryId.Empty;
        }
    }

    /// <summary>Reports a relay request failure with its route and correlation id.</summary>
    public static SentryId CaptureServerError(Exception exception, string? requestPath, string? correlationId)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var path = string.IsNullOrWhiteSpace(requestPath) ? "<unknown>" : ScrubText(requestPath);
        WriteLocal($"[telemetry] server error {path} correlationId={correlationId ?? "none"}: {exception.GetType().Name}");
        if (!IsEnabled) return SentryId.Empty;
        try
        {
            return SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag("role", _role);
                scope.SetTag("request.path", path);
                if (!string.IsNullOrWhiteSpace(correlationId)) scope.SetTag("correlation_id", correlationId);
            });
        }
        catch (Exception ex)
        {
            WriteLocal("[telemetry] server error capture failed: " + ex.GetType().Name);
            return SentryId.Empty;
        }
    }

    /// <summary>Reports a notice: a known degraded state that is not an exception.</summary>
    public static void CaptureNotice(string message, string category, params string[] fingerprint) =>
        CaptureNoticeCore(message, category, fingerprint);

    /// <summary>Single-fingerprint form (<c>component:</c>/<c>fingerprint:</c> callers).</summary>
    public static void CaptureNotice(string message, string component, string fingerprint) =>
        CaptureNoticeCore(message, component, [fingerprint]);

    /// <summary>
    /// Named-argument form. Parts of the code name the category and the fingerprint differently
    /// (<c>kind</c>, <c>scope</c>, <c>area</c>, ... and <c>tags</c>, <c>codes</c>, <c>path</c>, ...);
    /// every name lands on the same category and fingerprint.
    /// </summary>
    public static void CaptureNotice(
        string message,
        string? area = null,
        IEnumerable<string>? tags = null,
        string? category = null,
        string? kind = null,
        string? scope = null,
        string? source = null,
        string? fingerprintPart = null,
        string? loggerCategory = null,
        IEnumerable<string>? codes = null,
        IEnumerable<string>? components = null,
        IEnumerable<string>? fingerprintParts = null,
        IEnumerable<string>? extraFingerprint = null,
        IEnumerable<string>? messageParams = null,
        IEnumerable<string>? path = null,
        IEnumerable<string>? subissueSlugs = null)
    {
        var resolvedCategory = category ?? kind ?? scope ?? source ?? area ?? fingerprintPart ?? loggerCategory ?? "notice";
        var parts = new List<string>();
        foreach (var list in new[] { tags, codes, components, fingerprintParts, extraFingerprint, messageParams, path, subissueSlugs })
            if (list is not null) parts.AddRange(list);
        CaptureNoticeCore(message, resolvedCategory, [.. parts]);
    }

    /// <summary>Adds a breadcrumb to the next captured event and to the local log.</summary>
    public static void AddBreadcrumb(string message, string category, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        var text = Bound(ScrubText(message));
        WriteLocal($"[telemetry] breadcrumb {category}: {text}");
        if (!IsEnabled) return;
        try { SentrySdk.AddBreadcrumb(text, category, level: level); }
        catch (Exception ex) { WriteLocal("[telemetry] breadcrumb failed: " + ex.GetType().Name); }
    }

    /// <summary>Isolates breadcrumbs and tags of one unit of work (one relay request) from others.</summary>
    public static IDisposable BeginSpanScope() => SentrySdk.PushScope();

    /// <summary>Starts the breadcrumb for one HTTP request; <see cref="FinishHttp"/> records it.</summary>
    public static Breadcrumb StartHttp(string method, string path, DateTimeOffset timestamp) =>
        new($"{method} {path}", "http",
            new Dictionary<string, string>
            {
                ["method"] = method,
                ["url"] = path,
                ["started_at"] = timestamp.ToString("O", CultureInfo.InvariantCulture),
            }, "http", BreadcrumbLevel.Info);

    /// <summary>Records the finished request; a failed request without an exception becomes a notice.</summary>
    public static void FinishHttp(
        Breadcrumb started,
        string method,
        string path,
        int statusCode,
        bool isError,
        Exception? exception,
        DateTimeOffset timestamp,
        long durationMs)
    {
        ArgumentNullException.ThrowIfNull(started);
        var data = new Dictionary<string, string>
        {
            ["method"] = method,
            ["url"] = path,
            ["status_code"] = statusCode.ToString(CultureInfo.InvariantCulture),
            ["duration_ms"] = durationMs.ToString(CultureInfo.InvariantCulture),
            ["finished_at"] = timestamp.ToString("O", CultureInfo.InvariantCulture),
        };
        if (started.Data?.TryGetValue("started_at", out var startedAt) == true) data["started_at"] = startedAt;
        if (exception is not null) data["exception"] = exception.GetType().Name;
        var level = isError ? BreadcrumbLevel.Error : statusCode >= 400 ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info;
        if (IsEnabled)
        {
            try
            {
                SentrySdk.AddBreadcrumb(new Breadcrumb(started.Message ?? $"{method} {path}", "http", data, "http", level));
            }
            catch (Exception ex) { WriteLocal("[telemetry] http breadcrumb failed: " + ex.GetType().Name); }
        }

        // Exceptions are captured where they are caught; a bare error status has no event yet.
        if (isError && exception is null)
            CaptureNoticeCore(
                $"Http {method} {path} answered {statusCode} after {durationMs} ms",
                "server-http",
                ["http-" + statusCode.ToString(CultureInfo.InvariantCulture), method, path]);
    }

    /// <summary>Ends the transient-network episode of the operation named by <paramref name="operationKey"/>.</summary>
    public static void RecordNetworkRecovery(string operationKey)
    {
        if (TransientNetworkClassifier.TryParseKey(operationKey, out var operation))
            NetworkEpisodes.Recover(operation, NetworkEpoch());
    }

    /// <summary>
    /// True when the failure is one of the process's own transient poll/probe failures. It is then
    /// aggregated into an episode (reported only when it persists), and the caller should not
    /// capture it.
    /// </summary>
    public static bool IsTransientNetworkFailure(string message, Exception? exception = null)
    {
        if (!TransientNetworkClassifier.TryClassify(message, exception, null, out var operation)) return false;
        ObserveNetworkEpisode(operation, message);
        return true;
    }

    /// <summary>Records one agent output line as a breadcrumb, scrubbed of user values.</summary>
    public static void IngestAgentLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        var scrubbed = Bound(AgentLineAllowlist.Scrub(ScrubText(line)));
        var level = ClassifyLogLine(StripIncidentalValues(line)) switch
        {
            LogClass.FatalErrorLine => BreadcrumbLevel.Fatal,
            LogClass.ErrorLine => BreadcrumbLevel.Error,
            LogClass.Warning => BreadcrumbLevel.Warning,
            _ => BreadcrumbLevel.Info,
        };
        if (!IsEnabled) return;
        try { SentrySdk.AddBreadcrumb(scrubbed, "agent", level: level); }
        catch (Exception ex) { WriteLocal("[telemetry] agent breadcrumb failed: " + ex.GetType().Name); }
    }

    /// <summary>Classifies a line whose incidental values were already stripped.</summary>
    public static LogClass ClassifyLogLine(string structuralText)
    {
        if (string.IsNullOrWhiteSpace(structuralText)) return LogClass.Info;
        if (FatalLine.IsMatch(structuralText)) return LogClass.FatalErrorLine;
        if (structuralText.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase) || ErrorLine.IsMatch(structuralText))
            return LogClass.ErrorLine;
        if (WarningLine.IsMatch(structuralText)) return LogClass.Warning;
        return LogClass.Info;
    }

    /// <summary>
    /// Removes values that vary per occurrence (quoted names, paths, URLs, ids and the
    /// values of key=value pairs) so that wording tests see only the line's own words; a file named
    /// "error.txt" then cannot make a line look like an error.
    /// </summary>
    public static string StripIncidentalValues(string line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        var text = QuotedValue.Replace(line, "'…'");
        text = UrlValue.Replace(text, "<url>");
        text = WindowsPath.Replace(text, "<path>");
        text = UnixPath.Replace(text, "<path>");
        text = KeyValue.Replace(text, m => m.Groups["key"].Value + "=…");
        text = GuidValue.Replace(text, "<id>");
        // Numbers stay: status codes ("HTTP 503") are part of a line's structure.
        return HexValue.Replace(text, "<id>");
    }

    /// <summary>Replaces personal values (e-mail addresses, user paths, URLs with secrets, tokens) with placeholders.</summary>
    public static string ScrubText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // URLs first, so user info inside a URL is not mistaken for an e-mail address.
        var scrubbed = UrlValue.Replace(text, m => ScrubUrl(m.Value));
        scrubbed = EmailValue.Replace(scrubbed, "<email>");
        scrubbed = BearerValue.Replace(scrubbed, "${scheme} <redacted>");
        scrubbed = SecretPair.Replace(scrubbed, m => m.Groups["key"].Value + m.Groups["sep"].Value + "<redacted>");
        scrubbed = WindowsUserPath.Replace(scrubbed, "${root}<user>");
        scrubbed = UnixUserPath.Replace(scrubbed, "${root}<user>");
        return scrubbed;
    }

    /// <summary>Reports an agent process that stopped unexpectedly, with its last output lines scrubbed.</summary>
    public static void CaptureAgentExit(string role, int exitCode, string? outputTail)
    {
        var code = exitCode.ToString(CultureInfo.InvariantCulture);
        var tail = outputTail is null ? null : Bound(AgentLineAllowlist.ScrubAll(ScrubText(outputTail)));
        WriteLocal($"[telemetry] agent ({role}) exited with code {code}");
        if (!IsEnabled) return;
        try
        {
            SentrySdk.CaptureMessage($"Agent ({role}) exited unexpectedly with code {code}", scope =>
            {
                scope.SetTag("role", _role);
                scope.SetTag("agent.role", role);
                scope.SetTag("agent.exit_code", code);
                scope.SetFingerprint(["agent-exit", role, code]);
                if (tail is not null) scope.SetExtra("output_tail", tail);
            }, SentryLevel.Error);
        }
        catch (Exception ex) { WriteLocal("[telemetry] agent exit capture failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Captures a client/server version-skew warning. Returns true only when it was reported, so the
    /// caller can try again later.
    /// </summary>
    public static bool TryCaptureVersionSkewNotice(VersionSkewResult result)
    {
        if (!result.ShouldWarn || string.IsNullOrWhiteSpace(result.Message)) return false;
        return CaptureNoticeCore(result.Message, "version-skew", ["client-server-version-skew"]);
    }

    /// <summary>
    /// Starts <paramref name="send"/> only while consent holds at this moment. In an agent the
    /// launcher's consent record is read under its mutex, so a send never starts after the user
    /// turned reporting off.
    /// </summary>
    internal static Task SendEnvelopeIfCurrentConsent(Envelope envelope, Func<Task> send)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(send);
        if (!_consent) return Task.CompletedTask;
        using var permit = DiagnosticsConsentHandoff.TryAcquireAgentDispatch();
        // Unconfigured processes (launcher, relay) answer allowed; their consent is _consent.
        if (!permit.Allowed) return Task.CompletedTask;
        return send();
    }

    private static bool CaptureNoticeCore(string message, string category, string[] fingerprint)
    {
        var text = Bound(ScrubText(message));
        category = string.IsNullOrWhiteSpace(category) ? "notice" : category;
        fingerprint = fingerprint.Where(part => !string.IsNullOrEmpty(part)).ToArray();
        WriteLocal($"[telemetry] notice {category} [{string.Join(",", fingerprint)}]: {text}");

        if (ClientBlockedNoticeClassifier.TryClassify(_blockNoticeCaptured, message, category, fingerprint, out var blocked))
        {
            AddBreadcrumb(blocked, "client-blocked");
            return false;
        }
        if (AgentInformationalNoticeClassifier.TryClassify(message, category, fingerprint, out var note))
        {
            AddBreadcrumb(note, category);
            return false;
        }
        if (KnownStateNoticeClassifier.TryClassify(message, category, fingerprint, out var known) && known is not null)
        {
            return KnownStates.Observe(
                known.Signal,
                (ProcessStampMs, Environment.ProcessId),
                report => SendNotice(
                    $"{known.Message} (observed {report.Observations}x over {report.ObservedFor.TotalMinutes:0} min)",
                    known.Category, known.Fingerprint, SentryLevel.Warning),
                () => AddBreadcrumb(text, category));
        }
        if (DiskSpaceNoticeClassifier.TryClassify(message, category, fingerprint, out var disk))
        {
            var captured = false;
            DiskEpisodes.Observe(
                disk,
                (Interlocked.Read(ref _configurationEpoch), Environment.ProcessId),
                severity => captured = SendNotice(text, category, fingerprint,
                    severity == DiskSpaceSeverity.Full ? SentryLevel.Error : SentryLevel.Warning));
            return captured;
        }
        if (TransientNetworkClassifier.TryClassify(message, null, fingerprint, out var operation))
        {
            ObserveNetworkEpisode(operation, text);
            return false;
        }
        if (!AdmitRepeat(category, fingerprint))
        {
            AddBreadcrumb(text, category);
            return false;
        }

        var sent = SendNotice(text, category, fingerprint, SentryLevel.Warning);
        if (sent && ClientBlockedNoticeClassifier.IsBlockNotice(category, fingerprint)) _blockNoticeCaptured = true;
        return sent;
    }

    private static bool SendNotice(string text, string category, string[] fingerprint, SentryLevel level)
    {
        if (!IsEnabled) return false;
        try
        {
            var id = SentrySdk.CaptureMessage(text, scope =>
            {
                scope.SetTag("role", _role);
                scope.SetTag("category", category);
                scope.SetFingerprint([category, .. fingerprint]);
            }, level);
            return id != SentryId.Empty;
        }
        catch (Exception ex)
        {
            WriteLocal("[telemetry] notice capture failed: " + ex.GetType().Name);
            return false;
        }
    }

    // The same category and fingerprint is sent at most once per window; repeats become breadcrumbs.
    private static bool AdmitRepeat(string category, string[] fingerprint)
    {
        var key = category + "\u001f" + string.Join("\u001f", fingerprint);
        var now = Clock.ElapsedMilliseconds;
        lock (Gate)
        {
            if (LastNoticeAt.TryGetValue(key, out var last) && now - last < NoticeRepeatWindow.TotalMilliseconds)
                return false;
            if (LastNoticeAt.Count >= MaxRememberedNotices)
            {
                foreach (var stale in LastNoticeAt.Where(pair => now - pair.Value >= NoticeRepeatWindow.TotalMilliseconds)
                             .Select(pair => pair.Key).ToList())
                    LastNoticeAt.Remove(stale);
                if (LastNoticeAt.Count >= MaxRememberedNotices) LastNoticeAt.Clear();
            }
            LastNoticeAt[key] = now;
            return true;
        }
    }

    private static void ObserveNetworkEpisode(TransientNetworkOperation operation, string message)
    {
        var key = TransientNetworkClassifier.Key(operation);
        NetworkEpisodes.Observe(
            operation,
            NetworkEpoch(),
            report => SendNotice(
                $"Transient network failures persisted for {report.ObservedFor.TotalMinutes:0} min " +
                $"({report.Observations} observations): {Bound(ScrubText(message))}",
                "network", ["transient-network", key], SentryLevel.Warning),
            breadcrumbKey => AddBreadcrumb($"transient network failure ({breadcrumbKey})", "network", BreadcrumbLevel.Warning));
    }

    private static (long Configuration, long Registration) NetworkEpoch() =>
        (Interlocked.Read(ref _configurationEpoch), 0);

    private static string ScrubUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "<url>";
        // Host and path stay (they name the relay route); user info, query and fragment may carry secrets.
        var hasSecretParts = !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment);
        var basic = uri.GetLeftPart(UriPartial.Path);
        if (!string.IsNullOrEmpty(uri.UserInfo)) basic = basic.Replace(uri.UserInfo + "@", string.Empty, StringComparison.Ordinal);
        return hasSecretParts && !string.IsNullOrEmpty(uri.Query) ? basic + "?<redacted>" : basic;
    }

    private static string Bound(string text) =>
        text.Length <= MaxMessageLength ? text : text[..MaxMessageLength] + "…";

    private static void WriteLocal(string line)
    {
        try { LocalDiagSink?.Invoke(line); }
        catch { /* local diagnostics must never break the caller */ }
    }

    private static void SafeReport(Action<string> report, string line)
    {
        try { report(line); }
        catch { /* the probe's reporter is best-effort */ }
    }

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
    private static readonly Regex EmailValue = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex BearerValue = new(@"(?<scheme>\b(?:Bearer|Basic))\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex SecretPair = new(@"(?<key>\b(?:token|access_token|refresh_token|api[_-]?key|password|passwd|secret|authorization|otp|code_verifier)\b)(?<sep>\s*[=:]\s*)[^\s&,;""']+", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex UrlValue = new(@"\b[a-z][a-z0-9+.-]*://[^\s""'<>]+", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex WindowsUserPath = new(@"(?<root>\b[A-Za-z]:\\(?:Users|Documents and Settings)\\)[^\\/\s""']+", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex UnixUserPath = new(@"(?<root>(?:^|(?<=[\s""'(=]))/(?:home|Users)/)[^/\s""']+", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex QuotedValue = new(@"'[^'\r\n]*'|""[^""\r\n]*""", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex WindowsPath = new(@"\b[A-Za-z]:\\[^\s""']*", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex UnixPath = new(@"(?:^|(?<=[\s(=]))(?:~|\.{1,2})?/[^\s""']+", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex KeyValue = new(@"\b(?<key>[A-Za-z][A-Za-z0-9_.-]*)=[^\s,;]+", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex GuidValue = new(@"\b[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\b", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex HexValue = new(@"\b[0-9a-fA-F]{12,}\b", RegexOptions.Compiled, RegexTimeout);
    private static readonly Regex FatalLine = new(@"\[FATAL\]|\bfatal\b|unhandled exception|\bcrash(?:ed)?\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex ErrorLine = new(@"\[ERROR\]|\berror\b|\bfail(?:ed|ure|s)?\b|\bHTTP 5\d\d\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex WarningLine = new(@"\[WARN(?:ING)?\]|\bwarning\b|\bretry(?:ing)?\b|\bHTTP 4\d\d\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
}
