/*
 * Decides which capability strings the relay advertises and reads the environment switches that
 * gate the optional ones. The Is...Enabled methods read each switch from an override dictionary
 * keyed by the environment variable name, or otherwise from the process environment. They reduce
 * the value to a boolean through IsEnabled or IsExplicitlyEnabled. Resolve then turns those
 * booleans into an ordered list. The contact switches nest: transfers-to-contacts and contact
 * clipboard are on only when contacts v1 is on, and manual contact batch also needs
 * transfers-to-contacts.
 */
namespace VellaTor.Server;

/// <summary>
/// Explicit set of HTTP capability flags this relay build supports.
/// Optional flags are switched on through environment variables.
/// </summary>
internal static class ServerCapabilities
{
    public const string ContactsV1EnvVar = "VELLATOR_CONTACTS_V1";
    public const string TransfersToContactsV1 = "transfers-to-contacts-v1";
    public const string TransfersToContactsEnvVar = "VELLATOR_TRANSFERS_TO_CONTACTS";
    public const string ContactBlockUndoV1 = "contact-block-undo-v1";
    public const string ContactClipboardV1 = "contact-clipboard-v1";
    public const string ContactClipboardImagesV1 = "contact-clipboard-images-v1";
    public const string FileNotesV1 = "file-notes-v1";
    public const string ManualTransferBatchV1 = "manual-transfer-batch-v1";
    public const string ManualTransferBatchRecoveryV1 = "manual-transfer-batch-recovery-v1";
    public const string ManualContactBatchV1 = "manual-transfer-contact-batch-v1";
    public const string ManualContactBatchEnvVar = "VELLATOR_MANUAL_TRANSFER_CONTACT_BATCH_V1";
    public const string AutoSyncCheckV1 = "auto-sync-check-v1";
    public const string ClipboardLongPollV1 = "clipboard-longpoll-v1";
    public const string OutcomeDiagnosticsV1 = "outcome-diagnostics-v1";
    public const string ContactClipboardEnvVar = "VELLATOR_CONTACT_CLIPBOARD";
    public const string ManualTransferBatchV2 = "manual-transfer-batch-v2";
    public const string ManualTransferBatchV2EnvVar = "VELLATOR_MANUAL_TRANSFER_BATCH_V2";

    /// <summary>
    /// Reads only the real environment, not overrides, so both VELLATOR_CONTACTS_V1 and
    /// VELLATOR_TRANSFERS_TO_CONTACTS must also allow it.
    /// </summary>
    public static bool IsManualContactBatchEnabled() =>
        IsTransfersToContactsEnabled()
        && IsExplicitlyEnabled(System.Environment.GetEnvironmentVariable(ManualContactBatchEnvVar));

    public static bool IsContactsV1Enabled(System.Collections.Generic.IDictionary<string, string>? overrides = null)
    {
        // A key present in overrides wins over the environment variable of the same name. The
        // environment is consulted only when the key is absent or no dictionary is given.
        string? raw = overrides != null && overrides.TryGetValue(ContactsV1EnvVar, out string? configuredValue)
            ? configuredValue
            : System.Environment.GetEnvironmentVariable(ContactsV1EnvVar);
        // Contacts v1 uses the default-on rule, so an unset variable means enabled, unlike the
        // other switches here.
        return IsEnabled(raw);
    }

    public static bool IsTransfersToContactsEnabled(System.Collections.Generic.IDictionary<string, string>? overrides = null)
    {
        if (!IsContactsV1Enabled(overrides))
        {
            return false;
        }

        // Only reached when contacts v1 is on. This switch is opt-in, so an unset variable leaves
        // it off.
        string? raw = overrides != null && overrides.TryGetValue(TransfersToContactsEnvVar, out string? configuredValue)
            ? configuredValue
            : System.Environment.GetEnvironmentVariable(TransfersToContactsEnvVar);
        return IsExplicitlyEnabled(raw);
    }

    public static bool IsContactClipboardEnabled(System.Collections.Generic.IDictionary<string, string>? overrides = null)
    {
        if (!IsContactsV1Enabled(overrides))
        {
            return false;
        }

        string? raw = overrides != null && overrides.TryGetValue(ContactClipboardEnvVar, out string? configuredValue)
            ? configuredValue
            : System.Environment.GetEnvironmentVariable(ContactClipboardEnvVar);
        return IsExplicitlyEnabled(raw);
    }

    /// <summary>
    /// Opt-in rule: null or blank gives false, and otherwise the value must not be one of the off
    /// words in IsEnabled.
    /// </summary>
    internal static bool IsExplicitlyEnabled(string? raw) => !string.IsNullOrWhiteSpace(raw) && IsEnabled(raw);

    /// <summary>
    /// Default-on rule: only the listed off words disable, compared after trimming and
    /// lower-casing. For example " Off " gives "off", which is false, while "yes" or any other word
    /// gives true.
    /// </summary>
    internal static bool IsEnabled(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        string normalized = raw.Trim().ToLowerInvariant();
        return normalized != "0"
            && normalized != "false"
            && normalized != "off"
            && normalized != "no"
            && normalized != "disabled";
    }
    /// <summary>
    /// Opt-in, and independent of the contacts switches.
    /// </summary>
    public static bool IsManualTransferBatchV2Enabled() => IsExplicitlyEnabled(System.Environment.GetEnvironmentVariable(ManualTransferBatchV2EnvVar));

    /// <summary>
    /// Works only from the booleans passed in and never reads the environment. Flags come out in a
    /// fixed order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Resolve(
        bool contactsV1Enabled,
        bool transfersToContactsEnabled = false,
        bool contactClipboardEnabled = false,
        bool manualTransferBatchV2Enabled = false)
    {
        var capabilities = new System.Collections.Generic.List<string>();

        if (contactsV1Enabled)
        {
            capabilities.Add("contacts-v1");
        }

        if (contactsV1Enabled)
        {
            capabilities.Add(ContactBlockUndoV1);
        }

        // transfersToContactsEnabled and contactClipboardEnabled count only together with
        // contactsV1Enabled. For example, Resolve(false, true, true, true) drops both contact
        // flags and keeps the nine unconditional entries plus manual-transfer-batch-v2.
        if (contactsV1Enabled && transfersToContactsEnabled)
        {
            capabilities.Add(TransfersToContactsV1);
        }

        // One switch advertises both the text and image clipboard flags.
        if (contactsV1Enabled && contactClipboardEnabled)
        {
            capabilities.Add(ContactClipboardV1);
            capabilities.Add(ContactClipboardImagesV1);
        }

        // These nine entries are added on every call, whatever flags are passed.
        // manual-transfer-contact-batch-v1 is among them.
        capabilities.Add(AutoSyncCheckV1);
        capabilities.Add(ClipboardLongPollV1);
        capabilities.Add(OutcomeDiagnosticsV1);
        capabilities.Add(FileNotesV1);
        capabilities.Add(ManualTransferBatchV1);
        capabilities.Add(ManualTransferBatchRecoveryV1);
        capabilities.Add(ManualContactBatchV1);
        capabilities.Add("manual-transfer-e2e-v2");
        capabilities.Add(VellaTor.Core.Transfers.ManualTransferStagedBody.Capability);
        if (manualTransferBatchV2Enabled)
        {
            capabilities.Add(ManualTransferBatchV2);
        }

        return capabilities;
    }
}
