using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Offers this account closed locally (declined, blocked or recalled), per relay, own participant,
/// offer id and envelope digest. Once closed, background reconciliation never acknowledges the
/// offer, whatever local evidence of an apply exists. The fence lives for the process; an offer
/// with another envelope digest under the same id is a different offer and is not fenced.
/// </summary>
internal static class ContactClipboardSentCloseFence
{
    private static readonly object Gate = new();
    private static readonly HashSet<(string Relay, Guid Participant, Guid OfferId, string Digest)> Closed = new();

    /// <summary>Closes the fence for this offer and digest; false when the identity is unusable.</summary>
    public static bool Close(string relayDomain, Guid participantId, Guid offerId, ReadOnlySpan<byte> envelopeDigest)
    {
        if (!TryKey(relayDomain, participantId, offerId, envelopeDigest, out var key)) return false;
        lock (Gate) Closed.Add(key);
        return true;
    }

    public static bool IsClosed(string relayDomain, Guid participantId, Guid offerId, ReadOnlySpan<byte> envelopeDigest)
    {
        if (!TryKey(relayDomain, participantId, offerId, envelopeDigest, out var key)) return false;
        lock (Gate) return Closed.Contains(key);
    }

    private static bool TryKey(string relayDomain, Guid participantId, Guid offerId, ReadOnlySpan<byte> envelopeDigest,
        out (string, Guid, Guid, string) key)
    {
        key = default;
        if (participantId == Guid.Empty || offerId == Guid.Empty || envelopeDigest.Length != 32) return false;
        try
        {
            key = (ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain), participantId, offerId,
                Convert.ToBase64String(envelopeDigest));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
