using System.Net;
using System.Text.Json;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads and classifies the relay's encrypted-transfer refusals ("manual_e2e_..." codes). The relay
/// answers {"error": code, "reasonCode": ..., "accountScope": bool?}; local results carry the bare
/// code. Each class decides what the user can do: sign in again, repair the local key, free the
/// protected key store, approve this device from another one, or review a contact's changed key.
/// </summary>
internal static class ManualTransferE2eRefusal
{
    private const string Prefix = "manual_e2e_";

    /// <summary>The code used when the local key could not be read for a reason that carries no code.</summary>
    internal const string Unavailable = "manual_e2e_key_unavailable";

    private static readonly HashSet<string> LocalKeyRecoveryCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_key_unavailable",
        "manual_e2e_local_key_missing",
        "manual_e2e_local_rekey_required",
    };

    private static readonly HashSet<string> KeyStoreUnavailableCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_protected_storage_unavailable",
        "manual_e2e_local_state_unavailable",
    };

    private static readonly HashSet<string> ContactKeyChangedCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_recipient_key_changed",
        "manual_e2e_sender_key_changed",
        "manual_e2e_key_changed_review_required",
        "manual_e2e_review_contact_security_code",
    };

    private static readonly HashSet<string> OfferGoneCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_transfer_unavailable",
        "manual_e2e_legacy_transfer_expired",
        "manual_e2e_prepared_operation_changed_or_expired",
        "manual_e2e_payload_unavailable",
    };

    /// <summary>Refusals that may pass by themselves; a send refused with one of them may be retried.</summary>
    private static readonly HashSet<string> TransientCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_session_changed",
        "manual_e2e_control_unavailable",
        "manual_e2e_send_state_unavailable",
        "manual_e2e_local_state_unavailable",
        "manual_e2e_protected_storage_unavailable",
        "manual_e2e_participant_unavailable",
        "manual_e2e_recipient_unavailable",
        "manual_e2e_recipient_setup_pending",
        "manual_e2e_account_unavailable",
        "manual_e2e_retained_authority_unavailable",
        "manual_e2e_source_changed",
    };

    /// <summary>The refusal code in a relay error body (its "error", "code" or "reasonCode") or in a
    /// bare local result; null when the text names no manual_e2e code.</summary>
    internal static string? TryExtractCode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var trimmed = text.Trim();
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(trimmed);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return null;
                foreach (var name in new[] { "error", "code", "reasonCode" })
                {
                    if (document.RootElement.TryGetProperty(name, out var value)
                        && value.ValueKind == JsonValueKind.String
                        && IsCode(value.GetString()))
                        return value.GetString();
                }
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
        int start = trimmed.IndexOf(Prefix, StringComparison.Ordinal);
        if (start < 0)
            return null;
        int end = start;
        while (end < trimmed.Length && IsCodeChar(trimmed[end]))
            end++;
        var code = trimmed[start..end];
        return IsCode(code) ? code : null;
    }

    /// <summary>The relay's account-scope flag ("accountScope" or "accountScoped"); null when the body
    /// carries none.</summary>
    internal static bool? TryExtractAccountScope(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith('{'))
            return null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var name in new[] { "accountScope", "accountScoped" })
            {
                if (document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return value.GetBoolean();
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>The local key is missing or must be re-created; the user can repair it.</summary>
    internal static bool NeedsLocalKeyRecovery(string? code) => code is not null && LocalKeyRecoveryCodes.Contains(code);

    /// <summary>The protected key store of this device did not answer; the key may be there.</summary>
    internal static bool IsLocalKeyStoreUnavailable(string? code) => code is not null && KeyStoreUnavailableCodes.Contains(code);

    /// <summary>
    /// Another device of the account must approve this one. A device-approval refusal the relay marks
    /// as not account-scoped concerns a single transfer's device, not this device's standing, and needs
    /// no approval.
    /// </summary>
    internal static bool NeedsOwnDeviceApproval(string? code, bool? accountScoped = null) => code switch
    {
        "manual_e2e_account_key_approval_required" => true,
        "manual_e2e_device_approval_required" => accountScoped != false,
        _ => false,
    };

    internal static bool IsContactKeyChanged(string? code) => code is not null && ContactKeyChangedCodes.Contains(code);

    /// <summary>The offer was withdrawn, expired or its content is gone from the relay.</summary>
    internal static bool IsOfferGone(string? code) => code is not null && OfferGoneCodes.Contains(code);

    /// <summary>A send refusal that a retry of the same send cannot fix: a client error with an
    /// encrypted-transfer code that is not one of the passing ones.</summary>
    internal static bool IsPermanentSendRefusal(HttpStatusCode status, string? code)
    {
        int value = (int)status;
        return code is not null
            && value is >= 400 and < 500 and not 408 and not 429
            && !TransientCodes.Contains(code);
    }

    /// <summary>The code of a local key-set error; an error that is not a transfer code counts as the
    /// key being unavailable.</summary>
    internal static string FromLocalKeySetError(string? errorCode) =>
        IsCode(errorCode) ? errorCode! : Unavailable;

    /// <summary>A code safe to write into a log line: the code itself, "none" or "invalid".</summary>
    internal static string LogCode(string? code) =>
        code is null ? "none" : IsCode(code) || IsPlainToken(code) ? code : "invalid";

    /// <summary>A code as a telemetry fingerprint part: without the prefix, dashes for underscores.</summary>
    internal static string FingerprintCode(string? code)
    {
        if (code is null)
            return "none";
        if (!IsCode(code) && !IsPlainToken(code))
            return "invalid";
        var bare = code.StartsWith(Prefix, StringComparison.Ordinal) ? code[Prefix.Length..] : code;
        return bare.Replace('_', '-');
    }

    /// <summary>What to tell the sender about a refusal; null when the code is not a transfer refusal.</summary>
    internal static string? Describe(string? code, bool? accountScope = null)
    {
        if (!IsCode(code))
            return null;
        return Loc.T(MessageKey(code!, accountScope, receiving: false));
    }

    /// <summary>What to tell the receiver about a refusal; always a message.</summary>
    internal static string DescribeReceive(string? code, bool? accountScope = null) =>
        Loc.T(IsCode(code) ? MessageKey(code!, accountScope, receiving: true) : "ManualE2e_PollUnavailable");

    private static string MessageKey(string code, bool? accountScope, bool receiving)
    {
        if (code == "manual_e2e_sign_in_required")
            return "ManualE2e_PollSignIn";
        if (NeedsLocalKeyRecovery(code))
            return "ManualE2e_LocalRepair";
        if (IsLocalKeyStoreUnavailable(code))
            return "ManualE2e_PollKeyStoreUnavailable";
        if (NeedsOwnDeviceApproval(code, accountScope))
            return "ManualE2e_PollApproval";
        if (IsContactKeyChanged(code))
            return receiving ? "ManualE2e_ContactKeyChangedReceiveNoReview" : "ManualE2e_ContactKeyChanged";
        if (code is "manual_e2e_sender_upgrade_required" or "manual_e2e_relay_upgrade_required")
            return "ManualE2e_SenderUpdateRequired";
        if (code is "manual_e2e_recipient_unavailable" or "manual_e2e_recipient_setup_pending" or "manual_e2e_recipient_upgrade_required")
            return "ManualE2e_RecipientKeyUnavailable";
        return "ManualE2e_PollUnavailable";
    }

    private static bool IsCode(string? code) =>
        code is { Length: > 11 and <= 96 } && code.StartsWith(Prefix, StringComparison.Ordinal) && code.All(IsCodeChar);

    private static bool IsPlainToken(string code) => code.Length is > 0 and <= 96 && code.All(IsCodeChar);

    private static bool IsCodeChar(char c) => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_';
}
