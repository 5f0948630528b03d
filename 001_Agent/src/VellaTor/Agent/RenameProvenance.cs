using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VellaTor.Agent;

/// <summary>
/// Creates and recognises the self-describing rename authorization on an
/// InitiateUpload/CommitUpload operation id.
///
/// A watch RENAME(old,new) proves that these paths are a rename, but not which
/// bytes were intended. For an unchanged file, new and old must also carry the
/// same source content hash. A delayed watch/commit completion from an older
/// rename-then-follow-up-edit is therefore definitively a subsequent edit; it is
/// committed as ordinary content rather than being held forever because the
/// exact tombstone was consumed earlier.
///
/// The suffix hashes a fully specified tuple, so provenance survives recovery
/// after losing the durable rename-intent token. A speculative marker cannot be
/// confused with a genuine edit at the same pathname because the content binding
/// is also present.
/// </summary>
internal static class RenameProvenance
{
    /// <summary>
    /// An id is 32 lowercase hex digits from Guid format N, then the marker, then 40 uppercase hex
    /// digits from Claim, 77 characters in all.
    /// </summary>
    private static readonly Regex Suffix = new("^[0-9a-f]{32}-rf1-([0-9A-F]{40})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Claim(string oldRelativePath, string oldContentHash)
    {
        // Only the hash is uppercased, so its letter case never changes the claim, while the path
        // is hashed exactly as given.
        var input = Encoding.UTF8.GetBytes($"vellator-renamed-from-v1\n{oldRelativePath}\n{oldContentHash.ToUpperInvariant()}");
        // This keeps 40 of the 64 hex digits (160 bits), matching the suffix pattern.
        return Convert.ToHexString(SHA256.HashData(input))[..ClaimHexLength];
    }

    public static string NewOperationId(string? claim) =>
        Guid.NewGuid().ToString("N") + (claim == null ? string.Empty : Marker + claim);

    public static string? ClaimOf(string? operationId)
    {
        if (string.IsNullOrEmpty(operationId)) return null;
        var match = ClaimSuffix().Match(operationId);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static bool Proves(string? claim, string oldRelativePath, string oldContentHash) =>
        claim != null
        && !string.IsNullOrWhiteSpace(oldContentHash)
        && string.Equals(claim, Claim(oldRelativePath, oldContentHash), StringComparison.Ordinal);

    private const string Marker = "-rf1-";
    private const int ClaimHexLength = 40;

    private static Regex ClaimSuffix() => Suffix;
}
