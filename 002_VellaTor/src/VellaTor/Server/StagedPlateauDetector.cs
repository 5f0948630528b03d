namespace VellaTor.Server;

/// <summary>
/// Recognizes the staged ledger holding one unreclaimed value across consecutive supervisor polls while dominating the cap.
/// It is a pure state machine with no clock of its own, driven by <see cref="Observe"/> once per poll against the live cap and the re-measured staged total; its only persistent state is the held value
/// and when it first appeared, both in process memory.
/// </summary>
internal sealed class StagedPlateauDetector
{
    /// <summary>The fraction of the cap a plateau must dominate. Below it a held value is unremarkable.</summary>
    public const double DefaultFillFraction = 0.5;

    /// <summary>
    /// How long one staged value must be held before it is reported.
    /// </summary>
    public static readonly TimeSpan DefaultMinimumDuration = TimeSpan.FromHours(2);

    private long? _plateauBytes;
    private DateTimeOffset _plateauSinceUtc;
    private bool _reportedThisEpisode;

    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="fillFraction"/> is outside (0, 1].
    /// </exception>
    public StagedPlateauDetector(
        double fillFraction = DefaultFillFraction,
        TimeSpan? minimumDuration = null)
    {
        if (fillFraction is <= 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(fillFraction));
        }

        FillFraction = fillFraction;
        MinimumDuration = minimumDuration ?? DefaultMinimumDuration;
    }

    public double FillFraction { get; }

    public TimeSpan MinimumDuration { get; }

    /// <summary>
    /// Records one poll's <paramref name="stagedBytes"/> against <paramref name="capBytes"/>.
    /// Returns true at most once per plateau episode, the first time its held value has both dominated the cap and persisted across
    /// the <see cref="MinimumDuration"/>; a later episode may report again. A disabled cap, or a value back under the fill fraction, clears
    /// the record, so a value that genuinely drains restarts the episode and never confuses two distinct releases.
    /// </summary>
    public bool Observe(
        long stagedBytes,
        long capBytes,
        DateTimeOffset nowUtc,
        out TimeSpan heldFor)
    {
        heldFor = TimeSpan.Zero;
        // The threshold is floored to a long. For example, a cap of 1001 at 0.5 gives 500, so 500
        // staged bytes count as dominating.
        if (capBytes <= 0 || stagedBytes < (long)(capBytes * FillFraction))
        {
            Reset();
            return false;
        }

        // Any change in the value, up or down, restarts the clock, so only a value held exactly
        // across polls can report.
        if (_plateauBytes != stagedBytes)
        {
            _plateauBytes = stagedBytes;
            _plateauSinceUtc = nowUtc;
            _reportedThisEpisode = false;
            return false;
        }

        if (_reportedThisEpisode)
        {
            return false;
        }

        var duration = nowUtc - _plateauSinceUtc;
        if (duration < MinimumDuration)
        {
            return false;
        }

        _reportedThisEpisode = true;
        heldFor = duration;
        return true;
    }

    private void Reset()
    {
        _plateauBytes = null;
        _plateauSinceUtc = default;
        _reportedThisEpisode = false;
    }
}
