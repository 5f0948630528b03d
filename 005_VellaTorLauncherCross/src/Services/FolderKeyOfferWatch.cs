using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

// One folder's "no key envelope yet" age, fed by the envelope poll. Waiting for a key envelope
// is deliberately not an error, because "single key holder offline" and "someone rotated the
// key" have exactly the same shape.
//
// What this watch adds is the 204-DURATION dimension: minutes of unbroken 204 responses while
// the sync status reports the folder key as blocked are rare and therefore interesting. No
// alarm, no per-poll telemetry: Telemetry gets at most one notice per folder per outage.
internal sealed class FolderKeyOfferWatch
{
    public const string TelemetryCategory = "folder-key-grant";
    public const string TelemetryFingerprint = "folder-key-never-offered";

    /// <summary>
    /// Thirty minutes of credited 204 time while the key is blocked before the one-time notice
    /// fires.
    /// </summary>
    public static readonly TimeSpan DefaultThreshold = TimeSpan.FromMinutes(30);

    // A single poll may credit at most this much 204-wall time. A process that was frozen or
    // suspended for 20 minutes must not count its first 204 after thawing as minutes of real
    // waiting – the crediting exists to filter jitter, and a stalled process observed nothing.
    internal static readonly TimeSpan MaxCreditPerPoll = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _threshold;
    private readonly Action<string, string, string[]> _capture;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public FolderKeyOfferWatch()
        : this(DefaultThreshold, Telemetry.CaptureNotice)
    {
    }

    internal FolderKeyOfferWatch(TimeSpan threshold, Action<string, string, string[]> capture)
    {
        _threshold = threshold;
        _capture = capture;
    }

    // Feed one `204 no envelope` answer. Only a no-envelope observed while the last status
    // reports the folder key as blocked (SyncStatusIssueProjection.ReportsFolderKeyBlocked)
    // starts or counts the clock; polls observed while another cause is reported are counted
    // as paused and credit nothing.
    //
    // Wall-clock measured, not an assumption about the poll cadence: the gap since the previous
    // poll is credited (capped by MaxCreditPerPoll), so only unbroken 204 wall time counts.
    public Observation ObserveNoEnvelope(string folderId, DateTimeOffset nowUtc, SyncStatusReport lastStatus)
    {
        Observation observation;
        string? evidence = null;
        // The notice is built inside the lock but captured outside it, so a slow telemetry sink
        // never blocks other polls.
        lock (_gate)
        {
            // Verified idle ("Up to date") is the folder's answer now: forget any running clock.
            if (IsVerifiedIdle(lastStatus))
            {
                // Removing the entry means a later blocked state starts a new streak and may
                // report again.
                _entries.Remove(folderId);
                observation = Observation.None;
                return observation;
            }

            var delayedOn468 = SyncStatusIssueProjection.ReportsFolderKeyBlocked(lastStatus);
            if (!_entries.TryGetValue(folderId, out var entry))
            {
                // A 204 while the key is not reported blocked never starts a clock; only an
                // existing entry survives other causes.
                if (!delayedOn468)
                {
                    observation = Observation.None;
                    return observation;
                }
                _entries[folderId] = new Entry
                {
                    FirstNoEnvelopeUtc = nowUtc,
                    LastPollUtc = nowUtc,
                    Polls = 1,
                };
                // The first poll credits nothing: wait time is the gap between polls, so a single
                // 204 yields zero minutes.
                observation = Observation.FirstNoEnvelope;
                return observation;
            }

            entry.Polls++;
            var gap = nowUtc - entry.LastPollUtc;
            // The timestamp advances even on a paused poll, so the time spent under another cause
            // is never credited to the next blocked poll.
            entry.LastPollUtc = nowUtc;
            if (!delayedOn468)
            {
                entry.PausedPolls++;
                observation = Observation.None;
                return observation;
            }

            // A clock that moved backwards or a repeated timestamp credits nothing rather than
            // subtracting.
            if (gap > TimeSpan.Zero)
            {
                // Example: polls 2 and 20 minutes apart credit 2 + 5 = 7 minutes, not 22.
                entry.ObservedWait += gap < MaxCreditPerPoll ? gap : MaxCreditPerPoll;
            }

            // Reported stays set until the entry is removed, so an ongoing outage produces exactly
            // one notice.
            if (entry.Reported || entry.ObservedWait < _threshold)
            {
                observation = Observation.None;
                return observation;
            }

            entry.Reported = true;
            evidence =
                $"Folder key never offered for folder {folderId} after {(int)entry.ObservedWait.TotalMinutes} min "
                + $"of polling ({(int)(nowUtc - entry.FirstNoEnvelopeUtc).TotalMinutes} min wall clock): "
                + $"all {entry.Polls} envelope polls returned 204 ({entry.PausedPolls} while another cause was reported). "
                + "No key holder has wrapped the folder key for this device, so nothing in this folder can be decrypted here. "
                + "Either no key holder is running, or the relay's /me/folder-key/pending-grants is not listing this device to one.";
            observation = Observation.NeverOfferedReported;
        }
        // Reported as a notice, not an error: a 204 is success with no body, nothing was caught.
        _capture(
            evidence!,
            TelemetryCategory,
            [TelemetryFingerprint]);
        return observation;
    }

    private static bool IsVerifiedIdle(SyncStatusReport? status)
    {
        return status is not null
               && status.Phase == SyncPhase.Idle
               && status.Cause == SyncCause.None
               && status.Verified;
    }

    // Folder key arrived: this folder is no longer owed an offer. Returns whether the removed
    // wait had already crossed the threshold.
    public bool Clear(string folderId)
    {
        lock (_gate)
        {
            // True only when the removed wait had reached the threshold; an absent folder returns
            // false.
            return _entries.Remove(folderId, out var entry) && entry.ObservedWait >= _threshold;
        }
    }

    // Sign-out/relay rebind: a new authenticated session is not an extension of the old one's
    // 204 streak.
    public void Reset()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    // Diagnostics panel: surface the wait that is real but that no notification covers.
    public string DescribeForDiagnostics(string folderId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(folderId, out var entry))
            {
                return "not-polled";
            }

            // Judged by credited wait, not by Reported, so this can read never-offered before the
            // notice has been captured.
            var state = entry.ObservedWait >= _threshold ? "never-offered" : "waiting";
            return $"{state} after {(int)entry.ObservedWait.TotalMinutes} min polled "
                   + $"({entry.Polls} polls, {entry.PausedPolls} paused, reported={(entry.Reported ? "yes" : "no")})";
        }
    }

    public bool IsNeverOffered(string folderId)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(folderId, out var entry) && entry.ObservedWait >= _threshold;
        }
    }

    public enum Observation
    {
        None,
        FirstNoEnvelope,
        NeverOfferedReported,
    }

    private sealed class Entry
    {
        public DateTimeOffset FirstNoEnvelopeUtc;
        public DateTimeOffset LastPollUtc;
        public TimeSpan ObservedWait;
        public int Polls;
        public int PausedPolls;
        public bool Reported;
    }
}
