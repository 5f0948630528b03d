namespace VellaTor.Core.Email;

/// <summary>
/// Chooses and wires the sender once at startup. Configuration mistakes throw here rather than at
/// first send.
/// </summary>
public static class EmailSenderFactory
{
    /// <summary>
    /// Optional <c>;</c>- or <c>,</c>-separated domain allow-list for the
    /// secondary direct-path bypass. If it is unset or blank,
    /// <see cref="DefaultDirectFallbackDomains"/> applies. Set it to an explicit
    /// list to replace the default, or to <c>none</c> or <c>off</c> to disable the
    /// bypass entirely. Surrounding whitespace is trimmed per entry, and a leading
    /// <c>@</c> and a trailing dot are stripped.
    /// </summary>
    internal const string DirectFallbackDomainsEnvVar = "VELLATOR_EMAIL_DIRECT_FALLBACK_DOMAINS";

    /// <summary>
    /// The built-in direct-path domain list, used when neither an explicit
    /// collection nor <see cref="DirectFallbackDomainsEnvVar"/> supplies one.
    /// </summary>
    private static readonly string[] DefaultDirectFallbackDomains = ["qa.mail-one.example", "qa.mail-two.example"];

    /// <summary>
    /// Builds the server's email sender.
    ///
    /// <para><paramref name="mode"/> semantics:</para>
    /// <list type="bullet">
    /// <item><description><c>Auto</c> (default): log-fallback when <paramref name="smtpHost"/> is null or blank, else live <see cref="SmtpEmailSender"/>. With a host set, Auto REQUIRES an explicit From address — configure <c>VELLATOR_EMAIL_FROM</c>, <c>VELLATOR_CONTACT_FROM_EMAIL</c> or <c>VELLATOR_CONTACT_EMAIL</c>, or set <c>Email:Mode=Log</c> explicitly to opt into log-only delivery.</description></item>
    /// <item><description><c>Log</c>: explicit debug/test override. Always uses <see cref="LogEmailSender"/>; host/port/creds are ignored.</description></item>
    /// <item><description><c>Smtp</c>: strict live mode. Throws at startup if <paramref name="smtpHost"/> or a from address is missing — never silently falls back to log.</description></item>
    /// </list>
    ///
    /// <para><paramref name="smtpEnableSsl"/>: when set, it is used as given for
    /// the primary. When unset, the primary enables SSL on every port except the
    /// plain SMTP port 25.</para>
    ///
    /// <para>When <paramref name="fallbackHost"/> is non-blank, the primary
    /// sender is wrapped in <see cref="FallbackEmailSender"/> with a secondary
    /// SMTP path. The caller resolves each <c>fallback*</c> value from
    /// configuration/env. The secondary has SSL forced off only when
    /// <paramref name="smtpEnableSsl"/> is explicitly <c>false</c> and the secondary
    /// host is loopback. Otherwise the secondary keeps its own default.</para>
    ///
    /// <para><paramref name="fallbackMode"/>: <c>Mirror</c> (any casing) selects
    /// mirror mode; any other value selects the default mode.</para>
    /// </summary>
    public static IEmailSender Create(
        string? mode,
        string? smtpHost,
        int smtpPort,
        string? smtpUser,
        string? smtpPassword,
        string? fromAddress,
        Action<string> logSink,
        string? fallbackHost = null,
        int fallbackPort = 587,
        string? fallbackUser = null,
        string? fallbackPassword = null,
        string? fallbackFrom = null,
        int fallbackCooldownSeconds = 900,
        string? fallbackMode = null,
        bool? smtpEnableSsl = null,
        IReadOnlyCollection<string>? directFallbackDomains = null)
    {
        // Null or blank mode means Auto, and surrounding spaces are ignored, so " smtp " selects
        // Smtp.
        var normalized = string.IsNullOrWhiteSpace(mode) ? "Auto" : mode.Trim();
        // Log returns before any host, From or secondary validation, so an incomplete live
        // configuration is not an error in this mode.
        if (normalized.Equals("Log", StringComparison.OrdinalIgnoreCase))
            return new LogEmailSender(logSink);

        // With a secondary configured, the primary gets the default send
        // deadline. Without one it keeps the standalone deadline: there is
        // nothing to fail over to.
        var primaryTimeout = string.IsNullOrWhiteSpace(fallbackHost)
            ? SmtpEmailSender.StandaloneSendTimeout
            : SmtpEmailSender.DefaultSendTimeout;

        // The null-forgiving host and From are only reached after both branches below have
        // rejected blank values. SSL example when unset: port 25 gives false, while 587 or 465
        // give true.
        SmtpEmailSender NewPrimary() => new(
            smtpHost!, smtpPort, smtpUser, smtpPassword, fromAddress!,
            displayName: "Pelverel",
            enableSsl: smtpEnableSsl.HasValue ? smtpEnableSsl!.Value : smtpPort != 25,
            timeout: primaryTimeout);

        SmtpEmailSender primary;
        if (normalized.Equals("Smtp", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(smtpHost))
                throw new InvalidOperationException(
                    "Email:Mode=Smtp requires VELLATOR_SMTP_HOST.");
            if (string.IsNullOrWhiteSpace(fromAddress))
                throw new InvalidOperationException(
                    "Email:Mode=Smtp requires VELLATOR_EMAIL_FROM, VELLATOR_CONTACT_FROM_EMAIL, or VELLATOR_CONTACT_EMAIL.");
            primary = NewPrimary();
        }
        else if (normalized.Equals("Auto", StringComparison.OrdinalIgnoreCase))
        {
            // A blank host in Auto yields the log sender even when a secondary host is set, so the
            // secondary is never built.
            if (string.IsNullOrWhiteSpace(smtpHost))
                return new LogEmailSender(logSink);
            if (string.IsNullOrWhiteSpace(fromAddress))
                throw new InvalidOperationException(
                    "Email:Mode=Auto with VELLATOR_SMTP_HOST set requires a From address (VELLATOR_EMAIL_FROM, VELLATOR_CONTACT_FROM_EMAIL, or VELLATOR_CONTACT_EMAIL). Set Email:Mode=Log explicitly to log instead of send.");
            primary = NewPrimary();
        }
        else
        {
            // Any other mode text, including typos, fails startup instead of defaulting.
            throw new InvalidOperationException(
                "Email mode must be Auto, Log, or Smtp.");
        }

        // Without a secondary, the primary is returned alone, using the standalone timeout chosen
        // above.
        if (string.IsNullOrWhiteSpace(fallbackHost))
            return primary;

        // Fall back to the primary's From when no dedicated FallbackFrom is
        // configured — the fallback host can share the same envelope sender.
        var fromForFallback = string.IsNullOrWhiteSpace(fallbackFrom) ? fromAddress! : fallbackFrom;
        // The trimmed host is used both for the loopback check and as the secondary's actual host.
        var fallbackHostTrimmed = fallbackHost.Trim();

        // An explicit SSL-off setting reaches the secondary only when it is a
        // loopback host. Every other secondary keeps the sender's own default.
        bool? secondarySsl = null;
        if (smtpEnableSsl == false
            && (string.Equals(fallbackHostTrimmed, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackHostTrimmed, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fallbackHostTrimmed, "::1", StringComparison.OrdinalIgnoreCase)))
        {
            secondarySsl = false;
        }

        // Unlike the primary, no timeout argument is passed, so the secondary uses the
        // constructor's own.
        var fallback = new SmtpEmailSender(
            fallbackHostTrimmed, fallbackPort, fallbackUser, fallbackPassword, fromForFallback,
            displayName: "Pelverel",
            enableSsl: secondarySsl);
        // Negative seconds clamp to zero. The default 900 gives a 15-minute cooldown.
        var cooldown = TimeSpan.FromSeconds(Math.Max(0, fallbackCooldownSeconds));

        // Case-insensitive, mirroring the mode handling above.
        var mirror = string.Equals(fallbackMode, "Mirror", StringComparison.OrdinalIgnoreCase);
        // The environment is read on each call, so a changed variable affects only senders built
        // afterwards.
        var resolvedDirectFallbackDomains = ResolveDirectFallbackDomains(directFallbackDomains);

        // Arguments are positional, so the two label strings must stay in primary-then-secondary
        // order.
        return new FallbackEmailSender(
            primary,
            fallback,
            cooldown,
            logSink,
            null,
            mirror,
            "[Resend]",
            "[VellaTor SMTP]",
            resolvedDirectFallbackDomains);
    }

    /// <summary>
    /// Parses the optional <see cref="DirectFallbackDomainsEnvVar"/> value into the
    /// direct-path domain list. An explicit collection argument always takes
    /// precedence. Unset or blank yields <see cref="DefaultDirectFallbackDomains"/>.
    /// <c>none</c> or <c>off</c> yields an empty list. Any other value replaces the
    /// default wholesale. It is split on <c>;</c>/<c>,</c>, surrounding whitespace
    /// is trimmed, and a leading <c>@</c> and a trailing dot are dropped.
    /// </summary>
    internal static IReadOnlyCollection<string>? ResolveDirectFallbackDomains(
        IReadOnlyCollection<string>? configured)
    {
        // An explicit collection, even an empty one, is returned as given, without trimming or
        // stripping.
        if (configured is not null)
            return configured;

        var raw = Environment.GetEnvironmentVariable(DirectFallbackDomainsEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
            return DefaultDirectFallbackDomains;

        var trimmed = raw.Trim();
        // Only the whole value turns the bypass off. "none;a.example" is parsed as a list whose
        // first domain is "none".
        if (string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "off", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();

        // Every leading @ and trailing dot is removed. For example, " @a.example. ; b.example,,"
        // gives ["a.example", "b.example"]. A value of only separators, such as ";;", gives an
        // empty list, which also disables the bypass.
        return trimmed
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.TrimStart('@').TrimEnd('.'))
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .ToArray();
    }
}
