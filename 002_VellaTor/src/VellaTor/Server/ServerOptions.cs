/*
 * Builds the relay's immutable settings once at start-up from command-line switches, environment
 * variables and built-in defaults. Parse first collects the switches into a case-insensitive map.
 * Local helpers then look up each setting: the switch first, then one or more environment names,
 * then the value a fresh instance's property initializers give. Numbers and booleans go through
 * strict parsers that throw ArgumentException naming the setting. A few values are derived from
 * others: the link bases come from the public URL and port, SMTP TLS from the SMTP port, and the
 * sender address from the contact addresses.
 */
using System.Globalization;

namespace VellaTor.Server;

/// <summary>
/// The relay's start-up settings. Each one is read from a command-line switch
/// (<c>--name value</c> or <c>--name=value</c>), else from its <c>VELLATOR_*</c> environment
/// variable, else from a default that lets a local server start on its own: SQLite under
/// <c>./data</c>, port 5000, no SMTP (sign-in codes go to the log), no push, no billing.
/// </summary>
public sealed class ServerOptions
{
    /// <summary>Known development token. Production refuses it (<see cref="ProductionTokenPolicy"/>).</summary>
    public const string DevelopmentToken = "dev-token";

    // ---- Host -------------------------------------------------------------------------------

    /// <summary>Operator/API token compared with the request's bearer token.</summary>
    public string Token { get; init; } = DevelopmentToken;
    /// <summary>Data folder: meta.db, staged blobs, join and intake folders live under it.</summary>
    public string StorageRoot { get; init; } = Path.GetFullPath("data");
    public int Port { get; init; } = 5000;
    /// <summary>The relay's own public origin (binds the contact-clipboard relay domain).</summary>
    public string? PublicUrl { get; init; }
    /// <summary>Base of links handed to other people (invites, joins); the public URL, else localhost.</summary>
    public string JoinBaseUrl { get; init; } = "http://localhost:5000";
    /// <summary>Base URL the traffic inventory reports; the public URL, else the join base.</summary>
    public string? PublicBaseUrl { get; init; }
    public string EnvironmentName { get; init; } = "Production";
    public string? PostgresConnectionString { get; init; }
    /// <summary>Which database backs the relay: "sqlite" unless a PostgreSQL connection string is set.</summary>
    public string BackendMode => string.IsNullOrWhiteSpace(PostgresConnectionString) ? "sqlite" : "postgres";
    public string? LokiUrl { get; init; }
    public string? TelemetryProjectToken { get; init; }
    public string? MonitorToken { get; init; }
    public string? ClusterToken { get; init; }
    public string[] AdminTokens { get; init; } = [];
    public string? TrafficMarkerToken { get; init; }
    public string? WebDir { get; init; }
    public ServerRole ServerRole { get; init; } = ServerRole.Primary;
    public int ShardIndex { get; init; }
    public int ShardCount { get; init; } = 1;
    public string? WorkerControlSecret { get; init; }
    public string[] WorkerPeers { get; init; } = [];
    public bool OtpEchoForQualification { get; init; }
    public bool RunAccountHealRepair { get; init; }
    public bool RunIosFontQuarantineRepair { get; init; }
    public string StartupAuditMode { get; init; } = "background";

    // ---- Uploads and relay storage ----------------------------------------------------------

    public long MaxUploadBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    public int MaxUploadChunkBytes { get; init; } = 8 * 1024 * 1024;
    public int MaxOpenUploadSessions { get; init; } = 64;
    public int MaxConcurrentUploadChunks { get; init; } = 8;
    public long MaxTotalStagedBytes { get; init; } = 50L * 1024 * 1024 * 1024;
    public int UploadSessionTtlHours { get; init; } = 24;
    public long RelayQuotaBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public int RelayBlobTtlHours { get; init; } = 72;
    /// <summary>
    /// 168 hours is seven days; the relay blob lifetime of 72 hours is three days.
    /// </summary>
    public int ShareLinkDefaultTtlHours { get; init; } = 168;
    public int HistoryPerPath { get; init; } = 10;
    public long SweepEveryWrites { get; init; } = 100;
    public bool MaintenanceSweepEnabled { get; init; } = true;
    public int MaintenanceSweepIntervalSeconds { get; init; } = 300;
    public int P2pHandoffCleanupIntervalSeconds { get; init; } = 300;
    public long DefaultSyncBudgetBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public int MinRequestBodyBytesPerSecond { get; init; } = 240;
    public int MinRequestBodyGracePeriodSeconds { get; init; } = 60;
    public int MaxRealtimeFrameBytes { get; init; } = 64 * 1024;
    public int RequestsPerMinute { get; init; } = 600;
    public int RateLimitQueue { get; init; }
    public int ClipboardMaxTextLength { get; init; } = 100_000;
    public int ClipboardMaxImageBytes { get; init; } = 10 * 1024 * 1024;

    // ---- Clients ----------------------------------------------------------------------------

    public int MinProtocol { get; init; }
    public string? MinSupportedClientVersion { get; init; }
    public string? RecommendedClientVersion { get; init; }
    public string? LatestClientVersion { get; init; }
    public string? ClientDownloadUrl { get; init; }

    // ---- Accounts, contacts, billing --------------------------------------------------------

    /// <summary>"off" (default: no billing), "sandbox" or "live".</summary>
    public string PaymentsMode { get; init; } = "off";
    public int? FounderLifetimeCap { get; init; }
    /// <summary>
    /// Where billing calls go instead of Paddle's own API host (--paddle-api-base-url or
    /// VELLATOR_PADDLE_API_BASE_URL), e.g. the billing stand-in in stubs/BillingStandIn; unset:
    /// Paddle's host for the configured environment.
    /// </summary>
    public string? PaddleApiBaseUrl { get; init; }
    public string? BootstrapCheckoutPath { get; init; }
    public bool CloudInitiatedAccountChanges { get; init; }
    public string[] ReviewAccountEmails { get; init; } = [];
    public string? ReviewAccountOtpCode { get; init; }
    public int AccountLifecycleRetentionDays { get; init; } = 30;
    public int RecoveryKeyOpenLimit { get; init; } = 5;
    public int EmailOtpMaxFailedAttempts { get; init; } = 5;
    public int ContactJoinMaxFailedAttempts { get; init; } = 5;
    public bool ContactClipboardEnabled { get; init; }
    public int ContactForceMaxPerWindow { get; init; } = 3;
    public int ContactForceWindowMinutes { get; init; } = 60;
    public int ContactNoticeMaxPerWindow { get; init; } = 10;
    public int ContactNoticeWindowMinutes { get; init; } = 60;
    public string? IntakeTemplateUrl { get; init; }
    public string? IntakeUpdatedAt { get; init; }
    public string? EnforcementStatusUrl { get; init; }
    public int EnforcementStatusRefreshMinutes { get; init; } = 60;
    public string? OperationalAlertWebhookUrl { get; init; }

    // ---- E-mail -----------------------------------------------------------------------------

    /// <summary>SMTP server; when unset, mail (sign-in codes included) is written to the log.</summary>
    public string? SmtpHost { get; init; }
    public int SmtpPort { get; init; } = 587;
    public string? SmtpUser { get; init; }
    public string? SmtpPassword { get; init; }
    /// <summary>The same secret as <see cref="SmtpPassword"/>, under the name older handlers read.</summary>
    public string? SmtpPass => SmtpPassword;
    /// <summary>TLS for SMTP: on for every port but plain port 25 unless set.</summary>
    public bool SmtpTls { get; init; } = true;
    public string? SmtpFrom { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactFromEmail { get; init; }
    /// <summary>
    /// Like BackendMode, a host of only whitespace counts as unset.
    /// </summary>
    public bool SmtpConfigured => !string.IsNullOrWhiteSpace(SmtpHost);

    /// <summary>The cached copy of the enforcement status lives in the data folder.</summary>
    public string EnforcementStatusPath() => Path.Combine(StorageRoot, "enforcement-status.json");

    /// <summary>
    /// Reads the real process environment; the overload below takes any name-to-value lookup, so
    /// parsing can run against a supplied set of variables.
    /// </summary>
    public static ServerOptions Parse(string[] args) => Parse(args, Environment.GetEnvironmentVariable);

    internal static ServerOptions Parse(string[] args, Func<string, string?> environment)
    {
        // Switch names are matched without regard to case, so "--Port" and "--port" set the same
        // entry.
        var switches = ReadSwitches(args);

        // A switch value is returned as given, even when empty, so "--public-url=" yields "" and
        // stops the fallbacks. Environment values are checked in the order listed: blank ones are
        // skipped and the first other one is trimmed. For example, Text("storage", ...) tries
        // VELLATOR_STORAGE, then VELLATOR_STORAGE_ROOT, then VELLATOR_DATA_DIR.
        string? Text(string name, params string[] variables)
        {
            if (switches.TryGetValue(name, out var fromArgs))
                return fromArgs;
            foreach (var variable in variables)
            {
                var value = environment(variable);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return null;
        }

        // Turns a switch name into its environment name, e.g. "max-upload-bytes" becomes
        // VELLATOR_MAX_UPLOAD_BYTES.
        string Env(string name) => "VELLATOR_" + name.Replace('-', '_').ToUpperInvariant();
        string? Get(string name) => Text(name, Env(name));
        int Int(string name, int fallback) => ParseInt(name, Get(name), fallback);
        long Long(string name, long fallback) => ParseLong(name, Get(name), fallback);
        bool Bool(string name, bool fallback) => ParseBool(name, Get(name), fallback);
        string[] List(string name) => SplitList(Get(name));

        // The defaults come from the property initializers, so each default value is written in
        // one place; a switch only needs its name and this fallback.
        var defaults = new ServerOptions();
        var port = Int("port", defaults.Port);
        var publicUrl = Get("public-url")?.TrimEnd('/');
        var joinBaseUrl = Get("join-base-url")?.TrimEnd('/') ?? publicUrl ?? $"http://localhost:{port}";
        var smtpPort = Int("smtp-port", defaults.SmtpPort);
        var contactEmail = Get("contact-email");
        var contactFromEmail = Get("contact-from-email");
        // Read as raw text so an unset cap stays null instead of taking a numeric fallback.
        var founderCap = Get("founder-lifetime-cap");

        var options = new ServerOptions
        {
            Token = Get("token") ?? defaults.Token,
            StorageRoot = Path.GetFullPath(Text("storage", "VELLATOR_STORAGE", "VELLATOR_STORAGE_ROOT", "VELLATOR_DATA_DIR") ?? defaults.StorageRoot),
            Port = port,
            PublicUrl = publicUrl,
            JoinBaseUrl = joinBaseUrl,
            PublicBaseUrl = Get("public-base-url")?.TrimEnd('/') ?? publicUrl ?? joinBaseUrl,
            EnvironmentName = Text("environment", "VELLATOR_ENVIRONMENT", "ASPNETCORE_ENVIRONMENT", "DOTNET_ENVIRONMENT") ?? defaults.EnvironmentName,
            PostgresConnectionString = Text("postgres", "VELLATOR_POSTGRES", "VELLATOR_POSTGRES_CONNECTION_STRING"),
            LokiUrl = Get("loki-url"),
            TelemetryProjectToken = Text("telemetry-project-token", "VELLATOR_TELEMETRY_PROJECT_TOKEN", "VELLATOR_POSTHOG_TOKEN"),
            MonitorToken = Get("monitor-token"),
            ClusterToken = Get("cluster-token"),
            AdminTokens = List("admin-tokens"),
            TrafficMarkerToken = Get("traffic-marker-token"),
            WebDir = Get("web-dir"),
            ServerRole = ParseRole(Get("server-role")),
            ShardIndex = Int("shard-index", defaults.ShardIndex),
            ShardCount = Math.Max(1, Int("shard-count", defaults.ShardCount)),
            WorkerControlSecret = Get("worker-control-secret"),
            WorkerPeers = List("worker-peers"),
            OtpEchoForQualification = Bool("otp-echo-for-qualification", defaults.OtpEchoForQualification),
            RunAccountHealRepair = Bool("run-account-heal-repair", defaults.RunAccountHealRepair),
            RunIosFontQuarantineRepair = Bool("run-ios-font-quarantine-repair", defaults.RunIosFontQuarantineRepair),
            StartupAuditMode = Get("startup-audit-mode") ?? defaults.StartupAuditMode,

            MaxUploadBytes = Long("max-upload-bytes", defaults.MaxUploadBytes),
            MaxUploadChunkBytes = Int("max-upload-chunk-bytes", defaults.MaxUploadChunkBytes),
            MaxOpenUploadSessions = Int("max-open-upload-sessions", defaults.MaxOpenUploadSessions),
            MaxConcurrentUploadChunks = Int("max-concurrent-upload-chunks", defaults.MaxConcurrentUploadChunks),
            MaxTotalStagedBytes = Long("max-total-staged-bytes", defaults.MaxTotalStagedBytes),
            UploadSessionTtlHours = Int("upload-session-ttl-hours", defaults.UploadSessionTtlHours),
            RelayQuotaBytes = Long("relay-quota-bytes", defaults.RelayQuotaBytes),
            RelayBlobTtlHours = Int("relay-blob-ttl-hours", defaults.RelayBlobTtlHours),
            ShareLinkDefaultTtlHours = Int("share-link-default-ttl-hours", defaults.ShareLinkDefaultTtlHours),
            HistoryPerPath = Int("history-per-path", defaults.HistoryPerPath),
            SweepEveryWrites = Long("sweep-every-writes", defaults.SweepEveryWrites),
            MaintenanceSweepEnabled = Bool("maintenance-sweep-enabled", defaults.MaintenanceSweepEnabled),
            MaintenanceSweepIntervalSeconds = Math.Max(1, Int("maintenance-sweep-interval-seconds", defaults.MaintenanceSweepIntervalSeconds)),
            P2pHandoffCleanupIntervalSeconds = Math.Max(1, Int("p2p-handoff-cleanup-interval-seconds", defaults.P2pHandoffCleanupIntervalSeconds)),
            DefaultSyncBudgetBytes = Long("default-sync-budget-bytes", defaults.DefaultSyncBudgetBytes),
            MinRequestBodyBytesPerSecond = Int("min-request-body-bytes-per-second", defaults.MinRequestBodyBytesPerSecond),
            MinRequestBodyGracePeriodSeconds = Int("min-request-body-grace-period-seconds", defaults.MinRequestBodyGracePeriodSeconds),
            MaxRealtimeFrameBytes = Int("max-realtime-frame-bytes", defaults.MaxRealtimeFrameBytes),
            RequestsPerMinute = Int("requests-per-minute", defaults.RequestsPerMinute),
            RateLimitQueue = Int("rate-limit-queue", defaults.RateLimitQueue),
            ClipboardMaxTextLength = Int("clipboard-max-text-length", defaults.ClipboardMaxTextLength),
            ClipboardMaxImageBytes = Int("clipboard-max-image-bytes", defaults.ClipboardMaxImageBytes),

            MinProtocol = Int("min-protocol", defaults.MinProtocol),
            MinSupportedClientVersion = Get("min-supported-client-version"),
            RecommendedClientVersion = Get("recommended-client-version"),
            LatestClientVersion = Text("latest-client-version", "VELLATOR_LATEST_CLIENT_VERSION", "VELLATOR_LATEST_VERSION"),
            ClientDownloadUrl = Get("client-download-url"),

            PaymentsMode = (Get("payments-mode") ?? defaults.PaymentsMode).ToLowerInvariant(),
            PaddleApiBaseUrl = Get("paddle-api-base-url"),
            FounderLifetimeCap = founderCap is null ? null : ParseInt("founder-lifetime-cap", founderCap, 0),
            BootstrapCheckoutPath = Get("bootstrap-checkout-path"),
            CloudInitiatedAccountChanges = Bool("cloud-initiated-account-changes", defaults.CloudInitiatedAccountChanges),
            ReviewAccountEmails = List("review-account-emails"),
            ReviewAccountOtpCode = Get("review-account-otp-code"),
            AccountLifecycleRetentionDays = Int("account-lifecycle-retention-days", defaults.AccountLifecycleRetentionDays),
            RecoveryKeyOpenLimit = Int("recovery-key-open-limit", defaults.RecoveryKeyOpenLimit),
            EmailOtpMaxFailedAttempts = Int("email-otp-max-failed-attempts", defaults.EmailOtpMaxFailedAttempts),
            ContactJoinMaxFailedAttempts = Int("contact-join-max-failed-attempts", defaults.ContactJoinMaxFailedAttempts),
            ContactClipboardEnabled = ServerCapabilities.IsContactClipboardEnabled(new Dictionary<string, string>
            {
                [ServerCapabilities.ContactsV1EnvVar] = Text("contacts-v1", ServerCapabilities.ContactsV1EnvVar) ?? string.Empty,
                [ServerCapabilities.ContactClipboardEnvVar] = Text("contact-clipboard", ServerCapabilities.ContactClipboardEnvVar) ?? string.Empty,
            }),
            ContactForceMaxPerWindow = Int("contact-force-max-per-window", defaults.ContactForceMaxPerWindow),
            ContactForceWindowMinutes = Int("contact-force-window-minutes", defaults.ContactForceWindowMinutes),
            ContactNoticeMaxPerWindow = Int("contact-notice-max-per-window", defaults.ContactNoticeMaxPerWindow),
            ContactNoticeWindowMinutes = Int("contact-notice-window-minutes", defaults.ContactNoticeWindowMinutes),
            IntakeTemplateUrl = Get("intake-template-url"),
            IntakeUpdatedAt = Get("intake-updated-at"),
            EnforcementStatusUrl = Get("enforcement-status-url"),
            EnforcementStatusRefreshMinutes = Math.Max(1, Int("enforcement-status-refresh-minutes", defaults.EnforcementStatusRefreshMinutes)),
            OperationalAlertWebhookUrl = Get("operational-alert-webhook-url"),

            SmtpHost = Get("smtp-host"),
            SmtpPort = smtpPort,
            SmtpUser = Get("smtp-user"),
            SmtpPassword = Text("smtp-password", "VELLATOR_SMTP_PASSWORD", "VELLATOR_SMTP_PASS"),
            SmtpTls = Bool("smtp-tls", smtpPort != 25),
            SmtpFrom = Text("email-from", "VELLATOR_EMAIL_FROM") ?? contactFromEmail ?? contactEmail,
            ContactEmail = contactEmail,
            ContactFromEmail = contactFromEmail,
        };
        return options;
    }

    /// <summary>Reads <c>--name value</c>, <c>--name=value</c> and bare <c>--flag</c> (meaning true).</summary>
    private static Dictionary<string, string> ReadSwitches(string[] args)
    {
        // Later occurrences overwrite earlier ones, so with "--port 1 --port 2" the port is 2.
        var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Anything not starting with "--" and a bare "--" are skipped, so stray values and
            // single-dash arguments are ignored.
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length == 2)
                continue;
            var body = arg[2..];
            var equals = body.IndexOf('=');
            if (equals >= 0)
            {
                // Splits at the first '=', so values may contain '='. For example, "--token=a=b"
                // gives token "a=b", and "--name=" gives an empty value.
                switches[body[..equals]] = body[(equals + 1)..];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // Takes the next argument as the value unless it is itself a switch. It may start
                // with a single dash, so "--shard-index -1" gives "-1". The index moves forward so
                // the value is not read again as an argument.
                switches[body] = args[++i];
            }
            else
            {
                // A switch followed by another switch, or last in the list, becomes "true". For
                // example, "--smtp-tls --port 25" sets smtp-tls to true and port to 25.
                switches[body] = "true";
            }
        }
        return switches;
    }

    private static int ParseInt(string name, string? raw, int fallback)
    {
        if (raw is null)
            return fallback;
        // NumberStyles.Integer allows surrounding whitespace and a leading sign. A value outside
        // the int range, such as "3000000000", fails the parse and throws like any non-number.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new ArgumentException($"Setting '{name}' must be a whole number, not '{raw}'.");
    }

    private static long ParseLong(string name, string? raw, long fallback)
    {
        if (raw is null)
            return fallback;
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new ArgumentException($"Setting '{name}' must be a whole number, not '{raw}'.");
    }

    private static bool ParseBool(string name, string? raw, bool fallback)
    {
        if (raw is null)
            return fallback;
        // Accepts 1/0, true/false, yes/no and on/off in any case. Anything else throws instead of
        // falling back to the default.
        return raw.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => throw new ArgumentException($"Setting '{name}' must be true or false, not '{raw}'.")
        };
    }

    /// <summary>
    /// Both commas and semicolons separate items, and blank items are dropped. For example, "a,
    /// b;;c" gives ["a","b","c"] and an unset value gives an empty array.
    /// </summary>
    private static string[] SplitList(string? raw) =>
        string.IsNullOrWhiteSpace(raw)
            ? []
            : raw.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Only "worker", in any case and trimmed, selects Worker; anything else, including a
    /// misspelling or null, selects Primary.
    /// </summary>
    private static ServerRole ParseRole(string? raw) =>
        string.Equals(raw?.Trim(), "worker", StringComparison.OrdinalIgnoreCase) ? ServerRole.Worker : ServerRole.Primary;
}
