/*
 * Declares the small value types the clipboard sync service uses to label states and decisions. It
 * has nested enums for clipboard origin, encrypted-open results, local delivery, automatic-apply
 * outcomes, policy mutations, publish conflicts, plaintext events and undecryptable events. It
 * also has an exception hint with optional relay health and a result record for clipboard history
 * actions. The enums carry no behaviour here; their meaning comes from the code that switches on
 * them.
 */
using System;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services
{
    public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
    {
        internal enum ClipboardOrigin
        {
            External,
            AppWritten,
            Unknown,
            /// <summary>
            /// Local and LocalOrUnknown share value 0 with External, and Remote shares value 1 with
            /// AppWritten, so these names are interchangeable in comparisons and switches; Unknown
            /// keeps its own value 2.
            /// </summary>
            Local = External,
            Remote = AppWritten,
            LocalOrUnknown = External,
        }

        internal enum EncryptedOpenResult
        {
            Opened,
            KeyNotHeld,
            Invalid,
            KeyStoreUnavailable,
        }

        internal enum LocalClipboardDeliveryState
        {
            Unknown,
            Waiting,
            Applied,
        }

        private enum ClipboardAutomaticApplyOutcomeKind
        {
            /// <summary>
            /// Numbering starts at 1, so a default-initialized value of this type is 0 and matches
            /// none of the named members.
            /// </summary>
            Applied = 1,
            AcknowledgementOnly,
            Waiting,
            Skipped,
        }

        /// <summary>Mutation state after attempting to replace a server-stored
        /// clipboard-sync flag.</summary>
        internal enum ClipboardPolicyMutationState
        {
            NotAttempted,
            ServerRejected,
            Committed,
            RolledBack,
            RollbackFailed,
            ServerAccepted,
            ServerFailed,
            Refused,
        }

        internal enum ClipboardPublishConflictResolution
        {
            RetryWithFreshBody,
            RetryWhenSenderReady,
            SuppressUntilClipboardChanges,
            RefreshPolicyForMissingBody,
        }

        internal enum PlaintextClipboardEventDecision
        {
            AcceptLegacy,
            HoldUntilPolicyConfirmed,
            RejectE2ePlaintext,
        }

        internal enum UndecryptableEventAction
        {
            HoldForKeyDelivery,
            HoldForKeyStore,
            Retire,
        }
    }

    internal readonly record struct ClipboardExceptionHint(
        bool? RelayHealthy,
        string? RelayDetail,
        string Message);

    public sealed record ClipboardHistoryActionResult(
        bool Succeeded,
        string? FailureReason)
    {
        /// <summary>
        /// True only when a Success result came from the plain-text
        /// fallback and the caller should preserve its non-encrypted
        /// diagnostic wording.
        /// </summary>
        public bool WasPlainTextFallback { get; init; }

        /// <summary>
        /// Shared instance; record equality includes WasPlainTextFallback, so
        /// PlainTextFallbackSuccess does not equal Success even though both succeed with a null
        /// reason.
        /// </summary>
        public static ClipboardHistoryActionResult Success { get; } =
            new(true, null);

        public static ClipboardHistoryActionResult PlainTextFallbackSuccess { get; } =
            new(true, null) { WasPlainTextFallback = true };

        public static ClipboardHistoryActionResult Failure(string reason) =>
            new(false, reason);
    }
}
