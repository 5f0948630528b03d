using System.Security.Cryptography;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// This process's local evidence of received clipboard offers, per relay, offer id and envelope
/// digest: the validated (downloaded, opened and decoded) content with the claim token it was read
/// under, and when this device copied it. Offer records are rebuilt on every relay listing, so this
/// evidence cannot live on them. Nothing here talks to the relay; entries last until disposed or
/// the process ends, and their bytes are wiped when dropped.
/// </summary>
internal static class ContactClipboardCredentialCache
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(string Relay, Guid OfferId, string Digest), Entry> Entries = new();

    /// <summary>
    /// Keeps a copy of <paramref name="content"/>, validated for <paramref name="offer"/> under
    /// <paramref name="claimToken"/>. A later retain for the same offer replaces the earlier one.
    /// </summary>
    public static void Retain(ContactClipboardOfferDto offer, ReadOnlySpan<byte> claimToken, ClipboardBundle content)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(content);
        var key = Key(offer);
        var entry = new Entry(content.Serialize(), claimToken.ToArray(), offer.Format);
        lock (Gate)
        {
            if (Entries.Remove(key, out var previous))
            {
                entry.CopiedAtUnixMs = previous.CopiedAtUnixMs;
                entry.RecoverableCopiedAtUnixMs = previous.RecoverableCopiedAtUnixMs;
                previous.Wipe();
            }
            Entries[key] = entry;
        }
    }

    /// <summary>
    /// A fresh bundle of the content validated for this offer (the caller disposes it), or null
    /// when none is kept or it no longer decodes. The envelope digest in the key binds the offer's
    /// header, format included.
    /// </summary>
    public static ClipboardBundle? TryGetValidatedContent(ContactClipboardOfferDto offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        byte[] canonical;
        lock (Gate)
        {
            if (!TryKey(offer, out var key) || !Entries.TryGetValue(key, out var entry) ||
                entry.Content is null)
                return null;
            canonical = entry.Content.ToArray();
        }
        try
        {
            return ClipboardBundle.Decode(canonical);
        }
        catch (Exception error) when (error is FormatException or InvalidDataException or ArgumentException
                                          or CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>The format of the content kept for this offer, or null when none is kept.</summary>
    public static uint? KnownFormat(ContactClipboardOfferDto offer)
    {
        lock (Gate)
            return TryKey(offer, out var key) && Entries.TryGetValue(key, out var entry) && entry.Content is not null
                ? entry.Format
                : null;
    }

    /// <summary>Records that this device copied the offer's content at <paramref name="copiedAtUnixMs"/>.</summary>
    public static void NoteCopied(ContactClipboardOfferDto offer, ulong copiedAtUnixMs)
    {
        ArgumentNullException.ThrowIfNull(offer);
        lock (Gate)
        {
            if (!TryKey(offer, out var key)) return;
            if (!Entries.TryGetValue(key, out var entry))
                Entries[key] = entry = new Entry(null, null, offer.Format);
            entry.CopiedAtUnixMs = copiedAtUnixMs;
        }
    }

    /// <summary>When this device copied the offer's content, or null.</summary>
    public static ulong? CopiedAtUnixMs(ContactClipboardOfferDto offer)
    {
        lock (Gate)
            return TryKey(offer, out var key) && Entries.TryGetValue(key, out var entry) ? entry.CopiedAtUnixMs : null;
    }

    /// <summary>The copy time kept for restoring this offer's content, or null.</summary>
    public static ulong? RecoverableCopiedAtUnixMs(ContactClipboardOfferDto offer)
    {
        lock (Gate)
            return TryKey(offer, out var key) && Entries.TryGetValue(key, out var entry)
                ? entry.RecoverableCopiedAtUnixMs
                : null;
    }

    /// <summary>
    /// Keeps the copied content of this offer as the clipboard snapshot to restore from when the
    /// clipboard itself can no longer give it back: the copy time becomes recoverable and the
    /// content outlives the release of its claim credential.
    /// </summary>
    public static void RetainSnapshot(ContactClipboardOfferDto offer)
    {
        lock (Gate)
        {
            if (!TryKey(offer, out var key) || !Entries.TryGetValue(key, out var entry) || entry.Content is null)
                return;
            entry.RecoverableCopiedAtUnixMs ??= entry.CopiedAtUnixMs;
            entry.Retained = true;
        }
    }

    /// <summary>
    /// The receipt of this offer is kept in local history (applied at <paramref name="appliedAtUnixMs"/>),
    /// so its copy time stands as recoverable evidence from then on.
    /// </summary>
    public static void NoteHistoryProof(ContactClipboardOfferDto offer, ulong appliedAtUnixMs)
    {
        lock (Gate)
        {
            if (!TryKey(offer, out var key)) return;
            if (!Entries.TryGetValue(key, out var entry))
                Entries[key] = entry = new Entry(null, null, offer.Format);
            entry.RecoverableCopiedAtUnixMs ??= entry.CopiedAtUnixMs ?? appliedAtUnixMs;
        }
    }

    /// <summary>
    /// Drops the claim credential <paramref name="claimToken"/> and the content read under it,
    /// locally only (the relay is not told). Content retained as a restore snapshot stays.
    /// </summary>
    public static void DisposeLocalOnly(byte[]? claimToken)
    {
        if (claimToken is null || claimToken.Length == 0) return;
        lock (Gate)
        {
            foreach (var (key, entry) in Entries.ToArray())
            {
                if (entry.ClaimToken is null || !CryptographicOperations.FixedTimeEquals(entry.ClaimToken, claimToken))
                    continue;
                CryptographicOperations.ZeroMemory(entry.ClaimToken);
                entry.ClaimToken = null;
                if (entry.Retained) continue;
                if (entry.Content is not null) CryptographicOperations.ZeroMemory(entry.Content);
                entry.Content = null;
                if (entry.CopiedAtUnixMs is null && entry.RecoverableCopiedAtUnixMs is null)
                    Entries.Remove(key);
            }
        }
    }

    private static (string Relay, Guid OfferId, string Digest) Key(ContactClipboardOfferDto offer) =>
        TryKey(offer, out var key) ? key : throw new FormatException("Contact clipboard offer identity is invalid.");

    private static bool TryKey(ContactClipboardOfferDto offer, out (string Relay, Guid OfferId, string Digest) key)
    {
        key = default;
        try
        {
            key = (ContactClipboardCanonical.NormalizeRelayOrigin(offer.RelayDomain), offer.ParsedOfferId,
                Convert.ToBase64String(offer.ParsedEnvelopeDigest));
            return true;
        }
        catch (Exception error) when (error is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private sealed class Entry(byte[]? content, byte[]? claimToken, uint format)
    {
        public byte[]? Content { get; set; } = content;
        public byte[]? ClaimToken { get; set; } = claimToken;
        public uint Format { get; } = format;
        public ulong? CopiedAtUnixMs { get; set; }
        public ulong? RecoverableCopiedAtUnixMs { get; set; }
        public bool Retained { get; set; }

        public void Wipe()
        {
            if (Content is not null) CryptographicOperations.ZeroMemory(Content);
            if (ClaimToken is not null) CryptographicOperations.ZeroMemory(ClaimToken);
        }
    }
}
