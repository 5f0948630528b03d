using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Rules for items the relay proved unrestorable (see <see cref="UnrestorableMarker" />): how a
/// reason is stored, whether a marker still describes a given version of an item, and when a
/// verified local copy may lift it. Only the agent uses these rules.
/// </summary>
internal static partial class UnrestorableItemPolicy
{
    /// <summary>The stored token of a reason: its name in kebab case, e.g. "donor-wait".</summary>
    internal static string ToToken(UnrestorableReason reason)
    {
        var name = reason.ToString();
        var token = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch))
            {
                if (i > 0)
                    token.Append('-');
                token.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                token.Append(ch);
            }
        }
        return token.ToString();
    }

    /// <summary>
    /// The reason a stored token names. A missing or unknown token (a row written before the reason
    /// column, or by a newer agent) reads as the default reason.
    /// </summary>
    internal static UnrestorableReason ParseReason(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return UnrestorableReason.DonorWait;
        foreach (var reason in Enum.GetValues<UnrestorableReason>())
        {
            if (string.Equals(ToToken(reason), token.Trim(), StringComparison.OrdinalIgnoreCase))
                return reason;
        }
        return UnrestorableReason.DonorWait;
    }

    /// <summary>
    /// True when the marker was stamped for exactly this item, version and content (hashes compare
    /// without regard to case; two missing hashes match).
    /// </summary>
    internal static bool Matches(UnrestorableMarker marker, string itemId, int version, string? contentHash)
    {
        return string.Equals(marker.ItemId, itemId, StringComparison.Ordinal)
            && marker.Version == version
            && string.Equals(marker.ContentHash ?? string.Empty, contentHash ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when a local copy, read and hashed just now, proves this device holds the marked
    /// content: the local row is at the marker's version, the size matches the marker's logical
    /// size when that is known, and the hash equals the marker's hash. (Callers consider a
    /// client-has-newer-version marker only once it is terminal.)
    /// </summary>
    internal static bool CanRecoverFromVerifiedLocalCopy(
        UnrestorableMarker marker,
        int localVersion,
        long localSizeBytes,
        string? actualContentHash)
    {
        if (string.IsNullOrWhiteSpace(marker.ContentHash) || string.IsNullOrWhiteSpace(actualContentHash))
            return false;
        if (localVersion != marker.Version || localSizeBytes < 0)
            return false;
        if (marker.LogicalSizeBytes is { } expected && expected >= 0 && expected != localSizeBytes)
            return false;
        return string.Equals(marker.ContentHash, actualContentHash, StringComparison.OrdinalIgnoreCase);
    }
}
