/*
 * Holds the result of a transfer check. A failure carries a readable reason and one of the kind
 * constants below.
 */
namespace VellaTor.Core.Transfers;

public readonly record struct TransferValidation(bool IsValid, string? Reason, string? Kind = null)
{
    public const string SizeMismatch = "size-mismatch";
    public const string HashMismatch = "hash-mismatch";

    public static TransferValidation Valid() => new(true, null, null);

    public static TransferValidation Invalid(string reason, string kind) => new(false, reason, kind);
}
