using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// One device's presence as the LOCAL client decided it, comparable and serialisable.
///
/// Why a value and not the server's heartbeat: the heartbeat must keep the moment the server
/// actually reported rather than the moment this client refetched.
///
/// There is NO stored presence state. State is derived at read time from the heartbeat through
/// <see cref="DevicePresencePolicy.Resolve"/>.
/// </summary>
/// <param name="HeartbeatUtc">The device's own heartbeat, CORRECTED onto this machine's clock. The store converts a server heartbeat with <see cref="DevicePresencePolicy.ToLocalClock"/> before keeping it.</param>
/// <param name="LearnedUtc">The local moment this client learned the fact, in this machine's own clock. An observation may arrive late, on a delayed fetch, and the fact's age is measured from when it was LEARNED.</param>
internal readonly record struct PresenceFact(DateTimeOffset HeartbeatUtc, DateTimeOffset LearnedUtc);

/// <summary>
/// The shared presence facts, keyed by device id (case-insensitive).
///
/// This observes and derives only: it never writes the heartbeat, sends a device message, or edits
/// the device registry.
/// </summary>
internal sealed class PresenceFactStore
{
    /// <summary>The last valid corrected heartbeat for a device.</summary>
    private readonly Dictionary<string, PresenceFact> _facts
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Device id → the presence fact the local client last decided. Empty until
    /// <see cref="Observe"/> has been called.</summary>
    public IReadOnlyDictionary<string, PresenceFact> Facts => _facts;

    /// <summary>
    /// This machine's estimate of the server clock minus its own. Applied to every server heartbeat
    /// before it is stored.
    /// </summary>
    public TimeSpan ServerClockOffset { get; private set; }

    /// <summary>The magnitude by which a new offset may differ from the current one (or the pending
    /// candidate) and still be taken. Used symmetrically — once against the current offset, again
    /// against a pending one.</summary>
    internal static readonly TimeSpan OffsetStep = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set by the first usable offset and cleared only by Clear; while false, ObserveServerClock
    /// takes any offset without comparison.
    /// </summary>
    private bool _hasOffset;
    /// <summary>
    /// A rejected outlier waiting for confirmation. A second offset within OffsetStep of it is
    /// taken, so a genuine clock jump is accepted on its second sighting. Example: current 0s,
    /// reading 30s becomes pending, then 32s is taken.
    /// </summary>
    private TimeSpan? _pendingOffset;

    /// <summary>
    /// Fold in the server's clock offset, when the snapshot carried a usable one.
    ///
    /// An offset within <see cref="OffsetStep"/> of the current offset OR of the pending candidate is
    /// taken: <see cref="ServerClockOffset"/> becomes that offset and the pending candidate is cleared.
    /// Otherwise it becomes the candidate. Before any accepted offset exists there is no outlier to
    /// detect, so the first usable one is taken.
    /// </summary>
    /// <param name="offset">Server minus local, or <c>null</c> when the snapshot had no valid clock
    /// pair.</param>
    public void ObserveServerClock(TimeSpan? offset)
    {
        // An offset this client cannot measure is never installed: it keeps the last correction (or
        // none, where there has never been one).
        if (offset is not { } fresh)
        {
            return;
        }
        if (!_hasOffset
            || (fresh - ServerClockOffset).Duration() <= OffsetStep
            || (_pendingOffset is { } pending && (fresh - pending).Duration() <= OffsetStep))
        {
            // The confirming reading is installed, not the pending one, so the correction follows
            // the newest measurement.
            ServerClockOffset = fresh;
            _hasOffset = true;
            _pendingOffset = null;
        }
        else
        {
            // Each rejected reading replaces the previous candidate, so two far-apart outliers
            // never confirm each other.
            _pendingOffset = fresh;
        }
    }

    /// <summary>
    /// Record one observed heartbeat. The server timestamp crosses into this machine's clock once
    /// HERE; the cached heartbeat thereafter stays comparable against <c>DateTimeOffset.UtcNow</c>.
    /// </summary>
    public void Observe(string id, DateTimeOffset serverHeartbeatUtc, DateTimeOffset learnedUtc)
    {
        // Corrected with the offset current at call time; an offset installed later does not
        // rewrite stored facts.
        DateTimeOffset corrected = DevicePresencePolicy.ToLocalClock(serverHeartbeatUtc, ServerClockOffset);
        if (_facts.TryGetValue(id, out PresenceFact last))
        {
            // Whichever fetch response was LEARNED later wins: an EARLIER response that resolves
            // later must not roll the stored fact back.
            if (learnedUtc < last.LearnedUtc)
            {
                // An equal learned moment passes this check, so a second response learned at the
                // same instant overwrites the first.
                return;
            }
            // An offset installed AFTER this fact was first learned leaves the stored heartbeat
            // correct only to the OLD clock, so a later reading can trail it. A stored heartbeat no
            // further ahead of its learned moment than DevicePresencePolicy.FutureTolerance that is
            // later than the new reading is kept.
            if (last.HeartbeatUtc - last.LearnedUtc <= DevicePresencePolicy.FutureTolerance
                && last.HeartbeatUtc > corrected)
            {
                // Only the heartbeat is kept; the learned moment still moves forward to the new
                // observation.
                corrected = last.HeartbeatUtc;
            }
        }
        // Also the first-sighting path: an unseen id is stored as is, with no comparison.
        _facts[id] = new PresenceFact(corrected, learnedUtc);
    }

    /// <summary>The stored fact, or the default fact when this client has never observed the device reporting in.</summary>
    public PresenceFact Get(string id) => _facts.GetValueOrDefault(id);

    /// <summary>
    /// Drop one device's fact. Returns whether anything was stored.
    /// </summary>
    public bool Remove(string id) => _facts.Remove(id);

    /// <summary>
    /// Drop every fact AND the clock offset, to start observing again.
    ///
    /// A fact keeps being trusted only while a LATER successful observation refreshes it. Resetting
    /// replaces a stale fact with "unknown" until a successful observation comes back. The offset is
    /// cleared too, so the first observation after a restart is taken as is rather than compared
    /// with an old correction.
    /// </summary>
    public void Clear()
    {
        _facts.Clear();
        // Zero with _hasOffset false means "no correction yet", distinct from a measured zero
        // offset.
        ServerClockOffset = TimeSpan.Zero;
        _hasOffset = false;
        _pendingOffset = null;
    }

    /// <summary>
    /// Resolve presence for one device from the single shared <see cref="DevicePresencePolicy.Resolve"/>.
    /// <paramref name="nowUtc"/> is the ONE clock for the whole comparison, so no second
    /// <c>DateTimeOffset.UtcNow</c> is read inside.
    /// </summary>
    public DevicePresence Resolve(string id, DateTimeOffset nowUtc)
    {
        PresenceFact fact = Get(id);
        // An unobserved id gives the default fact, so both timestamps reach the policy as default
        // values.
        return DevicePresencePolicy.Resolve(fact.HeartbeatUtc, fact.LearnedUtc, nowUtc);
    }
}
