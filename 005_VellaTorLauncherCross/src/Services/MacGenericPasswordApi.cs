namespace VellaTor.Launcher.Cross.Services;

/// <summary>Result of an authoritative login-Keychain account enumeration.</summary>
internal readonly record struct MacKeychainEnumerationResult(
    MacKeychainStatus Status,
    IReadOnlyList<string> Accounts,
    int OsStatus = 0)
{
    public static MacKeychainEnumerationResult Found(IReadOnlyList<string> accounts) =>
        new(MacKeychainStatus.Success, accounts);

    public static MacKeychainEnumerationResult Missing() =>
        new(MacKeychainStatus.NotFound, []);

    /// <summary>
    /// Unavailable carries the OS status so a failed lookup is never read as an empty account list.
    /// </summary>
    public static MacKeychainEnumerationResult Failed(int osStatus = 0) =>
        new(MacKeychainStatus.Unavailable, [], osStatus);
}

internal interface IMacGenericPasswordApi
{
    MacKeychainReadResult Read(string service, string account);
    MacKeychainStatus Add(string service, string account, string value);
    MacKeychainStatus Update(string service, string account, string value);
    MacKeychainStatus Delete(string service, string account);

    /// <summary>
    /// Enumerates THIS APP's login-keychain items for <paramref name="service"/>
    /// — label-INDEPENDENT: an item is ours iff its `svce` attribute EQUALS the
    /// service string, full stop. This lets the launcher sweep up orphan encrypted
    /// blobs whose ids were never recorded in the manifest.
    ///
    /// Returns a TRI-STATE result. "We're logged out" and "we don't know — the
    /// lookup itself failed" must NOT both look like "no key".
    ///
    /// The default returns <see cref="MacKeychainEnumerationResult.Failed"/>.
    /// That is maximal-safety: any implementation that fails to override gets the
    /// no-guess path, never a fabricated "missing".
    /// </summary>
    MacKeychainEnumerationResult Enumerate(string service) =>
        MacKeychainEnumerationResult.Failed();

    /// <summary>
    /// Reads VellaTor-owned secure-store item NAMES by system-owned service.
    ///
    /// The default is deliberately unavailable: an adapter which cannot provide an
    /// auditable service-owned snapshot must not authorize destruction.
    /// </summary>
    SecureStoreRead<IReadOnlyList<string>> EnumerateOwnKeyServices() =>
        SecureStoreRead<IReadOnlyList<string>>.Unavailable();

}

/// <summary>
/// Remembers that the login Keychain was just proven inaccessible, so we stop
/// re-prompting the user on every attempt.
///
/// The FIRST failure alone marks the Keychain unavailable, with no streak
/// requirement. While unavailable, callers can skip the Keychain until the retry
/// time is reached. The retry delay starts at 30s and doubles with each further
/// consecutive failure, capped at 5min.
///
/// A single SUCCESSFUL operation proves access is back: <see cref="MarkAvailable"/>
/// clears the failure streak and the retry time.
/// </summary>
internal sealed class MacKeychainAvailabilityLatch
{
    internal static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;

    private DateTimeOffset _retryAtUtc;
    private int _consecutiveFailures;
    private int _lastOsStatus;

    public MacKeychainAvailabilityLatch()
        : this(() => DateTimeOffset.UtcNow)
    {
    }

    internal MacKeychainAvailabilityLatch(Func<DateTimeOffset> clock)
    {
        // A replacement time source drives both IsUnavailable and the retry time, so both follow
        // the same clock.
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public bool IsUnavailable
    {
        get
        {
            lock (_gate)
            {
                // Once the retry time passes this turns false, but the failure count is kept. The
                // next failed attempt therefore doubles the delay instead of restarting at 30s.
                return _consecutiveFailures > 0 && _clock() < _retryAtUtc;
            }
        }
    }

    public int ConsecutiveFailures
    {
        get
        {
            lock (_gate)
            {
                return _consecutiveFailures;
            }
        }
    }

    public int LastOsStatus
    {
        get
        {
            lock (_gate)
            {
                return _lastOsStatus;
            }
        }
    }

    public bool MarkUnavailable(int osStatus = 0)
    {
        lock (_gate)
        {
            // The FIRST failed touch gates the Keychain. Later failures extend the
            // retry delay until MarkAvailable() proves that the Keychain can satisfy
            // a complete operation.
            bool newlyUnavailable = _consecutiveFailures == 0;
            _consecutiveFailures++;
            _lastOsStatus = osStatus;
            // The delay is measured from this failure, not from the previous retry time, so each
            // failure pushes the gate forward from now.
            _retryAtUtc = _clock() + RetryDelayFor(_consecutiveFailures);
            // The result is true only on the transition into unavailable, so a caller can react
            // once per streak.
            return newlyUnavailable;
        }
    }

    public bool MarkAvailable()
    {
        lock (_gate)
        {
            if (_consecutiveFailures == 0)
            {
                // Returning false lets callers tell a real recovery apart from a routine success
                // while already available.
                return false;
            }

            _consecutiveFailures = 0;
            _lastOsStatus = 0;
            // Resetting to default keeps state consistent, although IsUnavailable already reads
            // false once the count is zero.
            _retryAtUtc = default;
            return true;
        }
    }

    internal static TimeSpan RetryDelayFor(int consecutiveFailures)
    {
        if (consecutiveFailures <= 1)
        {
            return FirstRetryDelay;
        }

        // Capping the exponent at 16 keeps the shift and the multiplication inside a long for any
        // failure count. 30s is 300,000,000 ticks, and times 2^16 that is about 1.97e13, far below
        // long.MaxValue. The 5min cap is applied afterwards.
        var exponent = Math.Min(consecutiveFailures - 1, 16);
        var delay = FirstRetryDelay.Ticks * (1L << exponent);
        // Worked values: 2 failures give 60s, 3 give 120s, 4 give 240s, and 5 give 480s, which is
        // clamped to 300s. Every later failure also stays at 300s.
        return delay < MaxRetryDelay.Ticks ? TimeSpan.FromTicks(delay) : MaxRetryDelay;
    }
}
