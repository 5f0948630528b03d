/*
 * Remembers one envelope, keyed by scope, version, device key and account key, together with
 * whether it was acknowledged, and the last failure reason reported. Callers can use it to skip
 * repeat imports and acknowledgements and to report each failure reason only once. One lock guards
 * both fields. Imported stores an envelope as unacknowledged, Acknowledged marks it fresh for five
 * minutes, and Clear forgets everything.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tracks the last envelope acknowledged for this app.
/// </summary>
internal sealed class ClipboardEnvelopeAcknowledgementCache
{
    /// <summary>
    /// Acknowledged sets verifyAfterUtc to now plus this interval. If the acknowledgement happens
    /// at time T, IsFresh returns true until just before T plus five minutes.
    /// </summary>
    internal static readonly TimeSpan VerificationInterval = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    /// <summary>
    /// Holds the last reason passed to ShouldReportFailure, so the same reason twice in a row is
    /// reported only once.
    /// </summary>
    private string? _failure;
    private (string scope, int version, string deviceKey, string accountKey, string envelope, bool acknowledged, DateTimeOffset verifyAfterUtc)? _entry;

    /// <summary>
    /// A null or empty device key or account key never matches, so an entry stored with blank keys
    /// is never found fresh, imported or acknowledged.
    /// </summary>
    private bool Matches(string scope, int version, string deviceKey, string accountKey) =>
        _entry is { } e && e.scope == scope && e.version == version &&
        !string.IsNullOrEmpty(deviceKey) && e.deviceKey == deviceKey &&
        !string.IsNullOrEmpty(accountKey) && e.accountKey == accountKey;

    internal bool IsFresh(string scope, int version, string deviceKey, string accountKey, DateTimeOffset now)
    {
        lock (_gate)
        {
            return Matches(scope, version, deviceKey, accountKey) && _entry is { acknowledged: true, verifyAfterUtc: var verifyAfter } && now < verifyAfter;
        }
    }

    internal bool IsImported(string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        lock (_gate)
        {
            return Matches(scope, version, deviceKey, accountKey) && _entry!.Value.envelope == envelope;
        }
    }


    internal bool IsAcknowledged(string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        // IsImported takes the same lock again, which works because C# locks are re-entrant.
        lock (_gate) return IsImported(scope, version, deviceKey, accountKey, envelope) && _entry!.Value.acknowledged;
    }

    internal void Imported(string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        lock (_gate)
        {
            if (!IsImported(scope, version, deviceKey, accountKey, envelope)) _failure = null;
            // Importing always clears the acknowledged flag and the verify time, even for the same
            // envelope. The failure reason survives only when the envelope and keys are unchanged.
            _entry = (scope, version, deviceKey, accountKey, envelope, false, DateTimeOffset.MinValue);
        }
    }

    internal void Acknowledged(string scope, int version, string deviceKey, string accountKey, string envelope, DateTimeOffset now)
    {
        lock (_gate)
        {
            _failure = null;
            _entry = (scope, version, deviceKey, accountKey, envelope, true, now + VerificationInterval);
        }
    }

    internal bool ShouldReportFailure(string reason)
    {
        lock (_gate)
        {
            // A different reason, an Imported call with a new envelope or different keys, an
            // Acknowledged call, or a Clear call lets the next failure be reported again.
            if (_failure == reason) return false;
            _failure = reason;
            return true;
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _entry = null;
            _failure = null;
        }
    }
}
