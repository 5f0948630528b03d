namespace VellaTor.Launcher.Cross.Services;

using VellaTor.Core.Crypto;

/// <summary>
/// Anchors a participant identity that a contact has claimed for the selected
/// <paramref name="scope"/>. The claim is anchored only when it is a canonical,
/// non-empty GUID equal to the scope's remote participant and distinct from the
/// local participant; otherwise no remote identity is reported.
/// </summary>
internal static class ContactSecurityIdentityPolicy
{
    /// <summary>
    /// Returns no remote identity for null, blank, non-canonical or empty-GUID input; the local
    /// identity is still reported unless the scope's local participant is Guid.Empty.
    /// </summary>
    internal static ContactSecurityIdentity Resolve(
        string? resolvedParticipantId,
        ContactTrustScope scope)
    {
        // Surrounding whitespace is tolerated, so " 0123…" and "0123…" anchor alike; null becomes
        // empty and fails both length checks.
        var claimed = (resolvedParticipantId ?? string.Empty).Trim();

        // Exactly the two canonical renderings: 32 digits ("N") or the
        // hyphenated 36-character form ("D").
        Guid parsed = Guid.Empty;
        // The length check comes first, so braced, parenthesized or hex-struct renderings never
        // reach parsing and are rejected.
        var canonical =
            (claimed.Length == 32 && Guid.TryParseExact(claimed, "N", out parsed))
            || (claimed.Length == 36 && Guid.TryParseExact(claimed, "D", out parsed));

        // The anchored value is always re-rendered in lowercase hyphenated "D" form, even when the
        // claim arrived as "N".
        string? anchored = canonical
                           && parsed != Guid.Empty
                           // The selected contact IS the remote participant; any other
                           // GUID is a different identity, not a late identity.
                           && parsed == scope.RemoteParticipantId
                           // A claim naming the local participant is never anchored.
                           && parsed != scope.LocalParticipantId
            ? parsed.ToString("D")
            : (string?)null;

        // An empty local participant is reported as null rather than the all-zero rendering.
        return new ContactSecurityIdentity(
            anchored,
            scope.LocalParticipantId == Guid.Empty ? null : scope.LocalParticipantId.ToString("D"));
    }
}
