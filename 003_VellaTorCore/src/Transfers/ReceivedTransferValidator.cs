/*
 * Checks a received file against what the sender announced, returning a TransferValidation that
 * names the first check that failed. The size check runs first, so a truncated download reports a
 * size mismatch even when its hash also differs. The hash is compared only when an expected hash
 * is supplied.
 */
namespace VellaTor.Core.Transfers;

public static class ReceivedTransferValidator
{
    public static TransferValidation Validate(long writtenSize, string writtenHash, long expectedSize, string expectedHash)
    {
        if (writtenSize != expectedSize)
        {
            return TransferValidation.Invalid(
                $"size mismatch: got {writtenSize}B, expected {expectedSize}B (likely truncated download)",
                TransferValidation.SizeMismatch);
        }

        // A blank expected hash skips this check entirely. The comparison ignores case, so "ab12…"
        // matches "AB12…".
        if (!string.IsNullOrWhiteSpace(expectedHash) && !HashEquals(writtenHash, expectedHash))
        {
            return TransferValidation.Invalid(
                "content hash mismatch: got " + Short(writtenHash) + ", expected " + Short(expectedHash),
                TransferValidation.HashMismatch);
        }

        return TransferValidation.Valid();
    }

    private static bool HashEquals(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first 12 characters are shown in the message, and a missing hash prints "(none)".
    /// </summary>
    private static string Short(string? hash) =>
        string.IsNullOrEmpty(hash)
            ? "(none)"
            : hash.Substring(0, Math.Min(12, hash.Length));
}
