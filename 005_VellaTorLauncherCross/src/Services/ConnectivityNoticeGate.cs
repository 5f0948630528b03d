/*
 * Tracks one connectivity outage at a time and decides when a banner for it may be shown. Callers
 * report failures through Observe, which either publishes at once for a specific failure kind or
 * tells the caller to schedule a delayed generic notice tagged with the current episode number.
 * The timer later redeems that number through TryPublishDelayedGeneric. NoteHealthy closes the
 * outage, and every opening or closing increments the episode counter, so a timer from an earlier
 * outage can no longer publish. One lock guards all gate state, while ConnectivityLogClassifier
 * separately turns log lines into failure, dependent-failure, recovery and user-facing-notice
 * signals by lowercase substring matching.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Result of Observe: PublishNow means show the banner immediately, ScheduleGeneric asks the caller
/// to start a delayed generic notice, and Episode is the value the caller must pass back to
/// TryPublishDelayedGeneric.
/// </summary>
internal readonly record struct ConnectivityNoticeObservation(
    bool PublishNow,
    bool ScheduleGeneric,
    long Episode);

internal sealed class ConnectivityNoticeGate
{
    readonly object _sync = new();
    /// <summary>
    /// Kind that owns the current outage; null means no outage is open.
    /// </summary>
    ConnectivityNoticeKind? _kind;
    /// <summary>
    /// Whether a banner was already released for the current episode, so each outage publishes at
    /// most once.
    /// </summary>
    bool _published;
    /// <summary>
    /// Incremented on every open and close, so a delayed request carrying an older value is
    /// rejected. Example: Observe(Generic) from 0 returns episode 1; NoteHealthy moves it to 2, and
    /// TryPublishDelayedGeneric(1) then returns false.
    /// </summary>
    long _episode;

    /// <summary>True while an outage episode is open (a failure was observed and no healthy signal since).</summary>
    public bool IsActive
    {
        get { lock (_sync) return _kind is not null; }
    }

    public ConnectivityNoticeObservation Observe(ConnectivityNoticeKind kind)
    {
        lock (_sync)
        {
            // The first failure opens a new episode: a specific kind publishes right away, while a
            // generic one is held back and only scheduled, so exactly one of the two flags is
            // true.
            if (_kind is null)
            {
                _kind = kind;
                _published = kind is not ConnectivityNoticeKind.Generic;
                _episode++;
                return new(_published, !_published, _episode);
            }

            // A specific failure owns the banner for the current outage.
            // Generic-then-specific replaces the private confirmation
            // timer; the reverse keeps the existing, more precise notice.
            if (_kind is ConnectivityNoticeKind.Generic &&
                kind is not ConnectivityNoticeKind.Generic)
            {
                // A later specific failure takes over a generic outage; if the generic notice was
                // still waiting on its timer, the specific banner publishes now and that timer
                // will fail its kind check.
                _kind = kind;
                if (!_published)
                {
                    _published = true;
                    return new(true, false, _episode);
                }
            }
            // Repeated kinds, specific-then-generic, specific-then-other-specific, and a specific
            // arriving after a generic banner is already shown all publish nothing new.
            return new(false, false, _episode);
        }
    }

    /// <summary>
    /// Called when the generic timer fires; succeeds only if the same outage is still open, no
    /// specific kind has replaced the generic one, and nothing has been published yet.
    /// </summary>
    public bool TryPublishDelayedGeneric(long episode)
    {
        lock (_sync)
        {
            if (_episode != episode ||
                _kind is not ConnectivityNoticeKind.Generic ||
                _published)
                return false;
            _published = true;
            return true;
        }
    }

    // Publishes a generic banner immediately, without displacing a failure
    // that already owns the current outage.
    public bool TryPublishImmediateGeneric()
    {
        lock (_sync)
        {
            // Any open outage, generic or specific, blocks this; otherwise it opens a new episode
            // already marked published, so a delayed generic for it cannot publish a second time.
            if (_kind is not null) return false;
            _kind = ConnectivityNoticeKind.Generic;
            _published = true;
            _episode++;
            return true;
        }
    }

    public void NoteHealthy()
    {
        lock (_sync)
        {
            _kind = null;
            _published = false;
            // The cleared kind and the bumped episode both make a timer started before recovery
            // return false.
            _episode++;
        }
    }
}

internal static class ConnectivityLogClassifier
{
    /// <summary>
    /// Matches a fixed set of network and relay failure phrases after ToLowerInvariant, so case
    /// does not matter; null or whitespace text is never a failure.
    /// </summary>
    public static bool IsFailure(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.ToLowerInvariant();
        if (t.Contains("remote-listen: control channel error", StringComparison.Ordinal) ||
            t.Contains("clipboard poll network failure", StringComparison.Ordinal) ||
            t.Contains("clipboard relay connection dropped", StringComparison.Ordinal) ||
            t.Contains("clipboard poll paused; server temporarily unavailable", StringComparison.Ordinal) ||
            t.Contains("clipboard poll timed out", StringComparison.Ordinal) ||
            t.Contains("network is unreachable", StringComparison.Ordinal) ||
            t.Contains("unable to connect to the remote server", StringComparison.Ordinal) ||
            t.Contains("connection refused", StringComparison.Ordinal) ||
            t.Contains("connection reset", StringComparison.Ordinal) ||
            t.Contains("server temporarily unreachable", StringComparison.Ordinal) ||
            t.Contains("sign-in token refresh timed out", StringComparison.Ordinal) ||
            t.Contains("sync-status check timed out", StringComparison.Ordinal) ||
            t.Contains("clipboard couldn't reach the server", StringComparison.Ordinal) ||
            t.Contains("clipboard: server did not respond in time", StringComparison.Ordinal) ||
            t.Contains("open-report transport failure", StringComparison.Ordinal) ||
            t.Contains("[sync][upload_network_error]", StringComparison.Ordinal))
            return true;
        // HTTP 502, 503 or 504 counts only when the same line names relay, remote-listen,
        // clipboard or [sync]; for example "http 503 from relay" is a failure, a bare "http 503"
        // is not.
        return (t.Contains("http 502", StringComparison.Ordinal) ||
                t.Contains("http 503", StringComparison.Ordinal) ||
                t.Contains("http 504", StringComparison.Ordinal)) &&
               (t.Contains("relay", StringComparison.Ordinal) ||
                t.Contains("remote-listen", StringComparison.Ordinal) ||
                t.Contains("clipboard", StringComparison.Ordinal) ||
                t.Contains("[sync]", StringComparison.Ordinal));
    }

    // Queue latency is a dependent symptom of whatever made the sync root
    // unhealthy, not an explicit Internet or relay failure.
    public static bool IsDependentSyncFailure(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.ToLowerInvariant();
        // Matches either a [sync] background failure that also says the operation timed out, or
        // the backpressure deferral line; since && binds tighter than ||, the backpressure phrase
        // alone is enough.
        return t.Contains("[sync] background operation failed", StringComparison.Ordinal) &&
               t.Contains("operation timed out", StringComparison.Ordinal) ||
               t.Contains("[sync][backpressure] background operation deferred: the sync folder did not respond",
                          StringComparison.Ordinal);
    }

    public static bool IsRecovery(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.ToLowerInvariant();
        return t.Contains("remote-listen: control channel up", StringComparison.Ordinal) ||
               t.Contains("clipboard relay connection restored", StringComparison.Ordinal);
    }

    // Only lines marked "(user)" can reach the user surface, even if other
    // lines contain connection keywords.
    public static bool IsUserFacingNotice(string text)
    {
        // The (user) marker is matched case-insensitively on the original text; after that, the
        // lowered line must contain one of the localized check-your-connection phrases.
        if (string.IsNullOrWhiteSpace(text) ||
            !text.Contains("(user)", StringComparison.OrdinalIgnoreCase)) return false;
        var t = text.ToLowerInvariant();
        return t.Contains("check your connection", StringComparison.Ordinal) ||
               t.Contains("проверьте подключ", StringComparison.Ordinal) ||
               t.Contains("comprueba tu conexión", StringComparison.Ordinal) ||
               t.Contains("verifique sua conexão", StringComparison.Ordinal) ||
               t.Contains("vérifiez votre connexion", StringComparison.Ordinal) ||
               t.Contains("überprüfen sie ihre verbindung", StringComparison.Ordinal) ||
               t.Contains("接続を確認", StringComparison.Ordinal) ||
               t.Contains("연결을 확인", StringComparison.Ordinal) ||
               t.Contains("检查你的网络连接", StringComparison.Ordinal) ||
               t.Contains("controlla la connessione", StringComparison.Ordinal);
    }
}
