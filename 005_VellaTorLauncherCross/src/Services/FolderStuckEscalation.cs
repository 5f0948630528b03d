namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decides when a folder has failed to sync for long enough to tell the owner that
/// VellaTor cannot move it. Pure timestamp math, no UI or Finder coupling, so it is unit tested in
/// isolation.
///
/// Deferrals are counted only when at least <see cref="StrikeSpacing"/> apart, and no reason
/// text is compared. A gap longer than <see cref="StrikeDecay"/> between two strikes starts a
/// new stuck period. After <see cref="StrikesToEscalate"/> strikes the folder is escalated once;
/// the escalation only notifies, nothing attempts an automatic repair.
/// </summary>
public sealed class FolderStuckEscalation
{
    public static readonly TimeSpan StrikeSpacing = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan StrikeDecay = TimeSpan.FromMinutes(15);
    public const int StrikesToEscalate = 3;

    private int _strikes;
    /// <summary>
    /// MinValue marks "no strike yet". The first call always counts, because now - MinValue exceeds
    /// StrikeSpacing and the decay check is skipped.
    /// </summary>
    private DateTimeOffset _lastStrikeAt = DateTimeOffset.MinValue;
    private bool _escalated;

    public bool IsEscalated => _escalated;

    /// <summary>
    /// Records one visible failure. Returns true exactly once per stuck period: on the
    /// failure that reaches the threshold. A later recorded failure (same stuck period)
    /// returns false.
    /// </summary>
    public bool RegisterDeferral(DateTimeOffset now)
    {
        // Decay: strikes separated by more than StrikeDecay are no longer the same stuck period,
        // measured from each strike to the next. A run of failures with nothing between them
        // longer than the window still escalates.
        var sincePreviousStrike = now - _lastStrikeAt;
        // Example: with strikes at 0s, 30s and 60s, the third escalates. A strike 16 minutes after
        // the last one resets the count to 0 and then counts as the first of a new period.
        if (_lastStrikeAt != DateTimeOffset.MinValue && sincePreviousStrike > StrikeDecay)
        {
            _strikes = 0;
            _escalated = false;
        }
        else if (sincePreviousStrike < StrikeSpacing)
        {
            // Deferrals observed in quick succession are one failure, not several.
            return false;
        }
        // After escalation, failures keep refreshing this timestamp. A steady stream stays one
        // stuck period and never re-escalates until a 15-minute gap or RegisterProgress.
        _lastStrikeAt = now;

        if (_escalated)
        {
            return false;
        }

        _strikes++;
        if (_strikes < StrikesToEscalate)
        {
            return false;
        }

        _escalated = true;
        return true;
    }

    /// <summary>
    /// Real progress: clears both the count and any prior announcement, so a fresh failure
    /// after real progress can announce again.
    /// </summary>
    public void RegisterProgress()
    {
        _strikes = 0;
        _lastStrikeAt = DateTimeOffset.MinValue;
        _escalated = false;
    }
}
