using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-session proofs of recipient identities: a receipt per (relay stack, account, recipient,
/// identity key), kept for <see cref="ProofLifetime"/>. A proof for another key, or an expired one,
/// is never handed back, so a key change always resolves afresh.
/// </summary>
internal sealed class AccountSessionStore
{
    /// <summary>How long a receipt stands before it is resolved again.</summary>
    internal static readonly TimeSpan ProofLifetime = TimeSpan.FromHours(24);

    private readonly ConcurrentDictionary<(string Stack, string Account, string User, string Key), (RecipientIdentityReceipt Receipt, long StoredUnixMs)> _proofs = new();

    /// <summary>The standing receipt for this recipient and key, if one was stored within its lifetime.</summary>
    public bool TryGetRecipientIdentityProof(
        string stackId, string accountId, string recipientUserId, string identityPublicKey,
        out RecipientIdentityReceipt? receipt, long nowUnixMs)
    {
        receipt = null;
        if (!_proofs.TryGetValue(Key(stackId, accountId, recipientUserId, identityPublicKey), out var stored))
            return false;
        if (nowUnixMs < stored.StoredUnixMs || nowUnixMs - stored.StoredUnixMs >= (long)ProofLifetime.TotalMilliseconds)
        {
            _proofs.TryRemove(Key(stackId, accountId, recipientUserId, identityPublicKey), out _);
            return false;
        }
        receipt = stored.Receipt;
        return true;
    }

    /// <summary>
    /// Records that this recipient's identity key was seen at <paramref name="securityCommitmentVersion"/>
    /// and returns the receipt; null for an incomplete identity, which proves nothing.
    /// </summary>
    public Task<RecipientIdentityReceipt?> ResolveRecipientIdentityReceiptAsync(
        string stackId, string accountId, string recipientUserId, string identityPublicKey,
        long securityCommitmentVersion, long userLastChangeUnixMs, long nowUnixMs)
    {
        if (string.IsNullOrWhiteSpace(recipientUserId) || string.IsNullOrWhiteSpace(identityPublicKey)
            || securityCommitmentVersion < 0)
            return Task.FromResult<RecipientIdentityReceipt?>(null);
        var receipt = new RecipientIdentityReceipt(
            recipientUserId, identityPublicKey.Trim(), securityCommitmentVersion, userLastChangeUnixMs);
        _proofs[Key(stackId, accountId, recipientUserId, identityPublicKey)] = (receipt, nowUnixMs);
        return Task.FromResult<RecipientIdentityReceipt?>(receipt);
    }

    private static (string, string, string, string) Key(string stack, string account, string user, string key) =>
        (stack.Trim(), account.Trim(), user.Trim(), key.Trim());
}
