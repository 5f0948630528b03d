/*
 * Collects the shared settings and helpers for the contact clipboard endpoints: request size caps,
 * header names, and the status and error codes they return. It resolves the relay domain from the
 * configured public URL, and it picks a body-size cap for each request path. It also gives grant
 * transactions a stage hook that only acts when a test hook is registered.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    internal const int GrantTransactionMaxAttempts = 3;
    /// <summary>
    /// Both caps are in bytes: 16 * 1024 is 16 KiB for metadata requests and 64 * 1024 is 64 KiB
    /// for automatic grant batches.
    /// </summary>
    internal const long MaxMetadataRequestBytes = 16 * 1024;
    internal const long MaxAutoGrantsRequestBytes = 64 * 1024;
    private const long OfferRequestEnvelopeHeadroomBytes = 65024;
    internal const string ClaimTokenHeader = "X-Contact-Claim-Token";
    internal const string ApplyAttemptHeader = "X-Contact-Apply-Attempt-Id";
    internal const string ContactKeyNoticeKeyReplaced = "key-replaced";
    internal const string ContactKeyNoticeManualReset = "manual-reset";
    internal const string ContactKeyNoticeReset = "reset";
    private const string PendingLimitCode = "pending_limit";
    internal const string EnvelopeV2UnsupportedCode = "envelope_v2_unsupported";
    internal const string DeviceApprovalRequiredCode = "contact_clipboard_device_approval_required";
    internal const string DeviceKeyProofRequiredCode = "contact_clipboard_device_key_proof_required";
    internal const string DeviceKeyNeedsApprovalCode = "contact_clipboard_device_key_needs_approval";
    internal const string CustodyGranted = "granted";
    internal const string CustodyApprovalRequired = "approval_required";
    internal const string OrphanRekeyAvailableField = "orphanRekeyAvailable";
    internal const string OrphanRekeyAvailableAtField = "orphanRekeyAvailableAtUtc";
    internal const string OrphanRekeyCooldownCode = "orphan_rekey_cooldown";

    /// <summary>
    /// Runs the registered test hook with the stage name, connection and transaction. When no hook
    /// is set, it returns a completed task, so callers can always await it.
    /// </summary>
    private static Task ObserveGrantTransactionAsync(
        string stage,
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction transaction,
        CancellationToken cancellationToken) =>
        GrantTransactionTestHook.Value?.Invoke(stage, db, transaction, cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Gives true only for a non-null marker that parses as a hyphenated GUID ("D" format,
    /// 8-4-4-4-12 hex digits) or starts with "lost-device:" (case-sensitive). Any other string,
    /// including an empty one, gives false.
    /// </summary>
    internal static bool ReplacementCauseWasEmailed(string? replacedResetMarker) =>
        replacedResetMarker is not null &&
        (Guid.TryParseExact(replacedResetMarker, "D", out _) ||
         replacedResetMarker.StartsWith("lost-device:", StringComparison.Ordinal));

    internal static string ResolveRelayDomain(string configuredPublicUrl, bool enabled)
    {
        // A blank URL is accepted only while the feature is disabled. When it is enabled, startup
        // fails instead of binding an empty domain.
        if (string.IsNullOrWhiteSpace(configuredPublicUrl))
        {
            if (enabled)
            {
                throw new InvalidOperationException(
                    "Contact Clipboard requires VELLATOR_PUBLIC_URL to bind its cryptographic relay domain.");
            }
            return string.Empty;
        }

        try
        {
            // A FormatException is caught only when the feature is disabled. When it is enabled, a
            // malformed URL still throws.
            return Core.Crypto.ContactClipboardCanonical.NormalizeRelayOrigin(configuredPublicUrl);
        }
        catch (FormatException) when (!enabled)
        {
            return string.Empty;
        }
    }

    internal static long? RequestBodyLimit(PathString path)
    {
        // Trailing slashes are trimmed and matching ignores case, so "/offers/" and "/OFFERS" get
        // the same cap.
        var normalized = (path.Value ?? string.Empty).TrimEnd('/');
        if (normalized.Equals(Prefix + "/offers", StringComparison.OrdinalIgnoreCase))
            return MaxOfferRequestBytes;
        // This exact match must come before the "/me/device-grants/" prefix check below. Otherwise
        // ".../auto" would get the 16 KiB cap instead of 64 KiB.
        if (normalized.Equals(Prefix + "/me/device-grants/auto", StringComparison.OrdinalIgnoreCase))
            return MaxAutoGrantsRequestBytes;
        if (normalized.Equals(Prefix + "/me/keyset", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals(Prefix + "/me/keyset/reset", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals(Prefix + "/me/device-grant", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(Prefix + "/me/device-grants/", StringComparison.OrdinalIgnoreCase))
            return MaxMetadataRequestBytes;
        // Null means this method sets no cap for any other path.
        return null;
    }
}
