/*
 * Describes the result of revoking a device: a status string and an optional key scope, plus
 * init-only details on contact key holding, self sign-out, and why contact key rotation was
 * refused.
 */
#nullable enable
using VellaTor.Server.ContactClipboard;
namespace VellaTor.Server;
internal sealed record DeviceRevokeOutcome(string Status, string? KeyScope)
{
    public const string RotationRefusedQuarantined = "quarantined";
    public const string RotationRefusedNotHolder = "not_holder";
    public const string RotationRefusedRemovedHadNoKeys = "removed_device_had_no_keys";
    public const string RotationRefusedKeysAlreadyRekeying = "keys_already_rekeying";
    public const string RotationRefusedKeyProofPending = "key_proof_pending";

    public static readonly DeviceRevokeOutcome NotFound = new("not_found", null);

    public const string DeviceScope = "device";
    public const string AccountScope = "account";

    public bool WasContactKeyHolder { get; init; }

    public bool CountedAsSelfSignOut { get; init; }

    public ContactClipboardKeysetStore.SelfSignOutProof SelfSignOutProof { get; init; }

    public string? ContactKeysRotationRefused { get; init; }

    public DateTimeOffset? RotationRefusalQuarantineEndsAtUtc { get; init; }

    public static DeviceRevokeOutcome Revoked(string keyScope) => new("revoked", keyScope);
    /// <summary>
    /// Reports the same revoked status as Revoked, but with the fixed scope account-escalated
    /// instead of a caller-supplied scope.
    /// </summary>
    public static DeviceRevokeOutcome Escalated() => new("revoked", "account-escalated");
    public static DeviceRevokeOutcome AlreadyRevoked(string keyScope) => new("already_revoked", keyScope);

    /// <summary>
    /// True for every status except not_found, including already_revoked; the comparison is
    /// ordinal, so case matters.
    /// </summary>
    public bool Found => !string.Equals(Status, NotFound.Status, StringComparison.Ordinal);
}
