using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The life of one outgoing clipboard offer id. It binds the id to one sender, recipient and
/// relay, keeps the sealed envelope so a retry sends the same bytes, and reserves sender memory
/// for the envelope while it is sealed. Once retired, the id is never used again.
/// </summary>
internal sealed class ContactClipboardSendLease
{
    /// <summary>An offer expires one hour after it is created; so does its lease.</summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>Ceiling on ciphertext reserved or kept across all live leases.</summary>
    internal const long MaxSenderBytes = 64L * 1024 * 1024;

    private static readonly object RegistryGate = new();
    private static readonly HashSet<ContactClipboardSendLease> Live = new();

    private readonly Func<DateTimeOffset> _clock;
    private readonly DateTimeOffset _createdAt;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private (Guid OfferId, string Relay, Guid Local, Guid Remote)? _binding;
    private ContactClipboardSealedEnvelope? _envelope;
    private string? _envelopeBundleSha256;
    private long _reservedBytes;
    private bool _sending;
    private bool _retired;

    public ContactClipboardSendLease()
        : this(static () => DateTimeOffset.UtcNow)
    {
    }

    internal ContactClipboardSendLease(Func<DateTimeOffset> clock)
    {
        _clock = clock;
        _createdAt = clock();
    }

    public bool IsRetired
    {
        get { lock (RegistryGate) return _retired; }
    }

    public bool IsExpired => _clock() - _createdAt >= Lifetime;

    /// <summary>Totals over every live lease, taken under one lock.</summary>
    public static ContactClipboardSendMemorySnapshot MemorySnapshot
    {
        get
        {
            lock (RegistryGate)
            {
                int retained = 0, inFlight = 0, reserved = 0;
                long retainedBytes = 0, inFlightBytes = 0, reservedBytes = 0;
                foreach (var lease in Live)
                {
                    if (lease._envelope is { } envelope)
                    {
                        retained++;
                        retainedBytes += envelope.ContentCiphertext.LongLength;
                        if (lease._sending)
                        {
                            inFlight++;
                            inFlightBytes += envelope.ContentCiphertext.LongLength;
                        }
                    }
                    else if (lease._sending)
                    {
                        inFlight++;
                    }

                    if (lease._reservedBytes > 0)
                    {
                        reserved++;
                        reservedBytes += lease._reservedBytes;
                    }
                }

                return new ContactClipboardSendMemorySnapshot(
                    retained, retainedBytes, inFlight, inFlightBytes, reserved, reservedBytes);
            }
        }
    }

    /// <summary>
    /// Retires every live lease, dropping kept envelopes and reservations (used when cached offers
    /// are cleared, e.g. at sign-out).
    /// </summary>
    public static void RetireAll()
    {
        ContactClipboardSendLease[] leases;
        lock (RegistryGate) leases = Live.ToArray();
        foreach (var lease in leases) lease.Retire();
    }

    /// <summary>
    /// Starts one send under this lease; sends on the same lease run one at a time. Returns null
    /// when the lease is retired or expired, or was bound to another offer or party before.
    /// </summary>
    public async Task<IDisposable?> BeginAsync(
        Guid offerId,
        string relayDomain,
        Guid localParticipantId,
        Guid remoteParticipantId,
        CancellationToken cancellationToken)
    {
        if (IsExpired) Retire();
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var release = true;
        try
        {
            if (IsExpired) Retire();
            var binding = (offerId, relayDomain, localParticipantId, remoteParticipantId);
            lock (RegistryGate)
            {
                if (_retired) return null;
                if (_binding is { } bound && bound != binding)
                {
                    // An offer id never moves to another recipient or relay.
                    RetireLocked();
                    return null;
                }

                _binding = binding;
                _sending = true;
                Live.Add(this);
            }

            release = false;
            return new SendScope(this);
        }
        finally
        {
            if (release) _sendGate.Release();
        }
    }

    /// <summary>
    /// The envelope kept for this offer, or null when none was sealed yet. A kept envelope for
    /// other clipboard content throws <see cref="InvalidOperationException"/>: the same offer id
    /// must never carry two contents.
    /// </summary>
    public ContactClipboardSealedEnvelope? GetEnvelope(string bundleSha256)
    {
        lock (RegistryGate)
        {
            if (_envelope is null) return null;
            if (!string.Equals(_envelopeBundleSha256, bundleSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("The offer id already carries other clipboard content.");
            return _envelope;
        }
    }

    /// <summary>
    /// Reserves sender memory for an envelope of at most <paramref name="maximumBytes"/>. False
    /// when the lease is retired or the reservation would pass <see cref="MaxSenderBytes"/>
    /// across all live leases.
    /// </summary>
    public bool TryReserve(long maximumBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        PruneExpired();
        lock (RegistryGate)
        {
            if (_retired) return false;
            var others = Live.Where(lease => !ReferenceEquals(lease, this)).Sum(lease =>
                Math.Max(lease._reservedBytes, lease._envelope?.ContentCiphertext.LongLength ?? 0));
            if (others + maximumBytes > MaxSenderBytes) return false;
            _reservedBytes = Math.Max(_reservedBytes, maximumBytes);
            Live.Add(this);
            return true;
        }
    }

    /// <summary>
    /// Keeps the sealed envelope for retries and turns the reservation into its real size. False
    /// when the lease was retired meanwhile; the envelope must then not be sent.
    /// </summary>
    public bool TryPublish(ContactClipboardSealedEnvelope envelope, string bundleSha256)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        lock (RegistryGate)
        {
            if (_retired) return false;
            if (_envelope is not null &&
                !string.Equals(_envelopeBundleSha256, bundleSha256, StringComparison.Ordinal))
                return false;
            _envelope = envelope;
            _envelopeBundleSha256 = bundleSha256;
            _reservedBytes = 0;
            Live.Add(this);
            return true;
        }
    }

    /// <summary>Ends the lease for good and frees what it held. Safe to call more than once.</summary>
    public void Retire()
    {
        lock (RegistryGate) RetireLocked();
    }

    private void RetireLocked()
    {
        _retired = true;
        _envelope = null;
        _envelopeBundleSha256 = null;
        _reservedBytes = 0;
        if (!_sending) Live.Remove(this);
    }

    private static void PruneExpired()
    {
        ContactClipboardSendLease[] expired;
        lock (RegistryGate) expired = Live.Where(lease => !lease._sending && lease.IsExpired).ToArray();
        foreach (var lease in expired) lease.Retire();
    }

    private void EndSend()
    {
        lock (RegistryGate)
        {
            _sending = false;
            if (_retired || (_envelope is null && _reservedBytes == 0)) Live.Remove(this);
        }

        _sendGate.Release();
    }

    private sealed class SendScope(ContactClipboardSendLease lease) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) lease.EndSend();
        }
    }
}
