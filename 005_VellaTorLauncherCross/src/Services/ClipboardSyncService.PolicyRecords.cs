/*
 * Declares the nested records the clipboard sync service passes around: a roster of target
 * platforms and device id sets, the outcome of a policy change, the end-to-end policy payload, and
 * the account key envelope in import, acknowledgement and wire forms. The types hold data only,
 * and the one computed member classifies a mutation outcome by its state.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed partial record ClipboardTargetRoster
    {
        /// <summary>
        /// Each roster property reads and initializes a backing field, so values set in an object
        /// initializer are what the getter returns.
        /// </summary>
        public IReadOnlyDictionary<string, string> EligiblePlatforms
        {
            get => _eligiblePlatforms;
            init => _eligiblePlatforms = value;
        }

        public IReadOnlySet<string> IncompatibleDeviceIds
        {
            get => _incompatibleDeviceIds;
            init => _incompatibleDeviceIds = value;
        }

        public IReadOnlySet<string> PendingDeviceIds
        {
            get => _pendingDeviceIds;
            init => _pendingDeviceIds = value;
        }
    }

    /// <summary>Result of a clipboard policy change. A mutation counts as
    /// having reached the server when its state is one of the server-side
    /// outcomes.</summary>
    internal readonly record struct ClipboardPolicyMutationOutcome(
        ClipboardPolicyMutationState State,
        bool Succeeded
    )
    {
        /// <summary>
        /// Depends only on State, not Succeeded: a ServerRejected outcome with Succeeded false
        /// still counts as attempted, while any other state gives false.
        /// </summary>
        public bool ServerMutationAttempted =>
            State is ClipboardPolicyMutationState.ServerAccepted
                or ClipboardPolicyMutationState.ServerRejected
                or ClipboardPolicyMutationState.ServerFailed;
    }

    private sealed record ClipboardE2ePolicyDto(
        bool ClipboardE2eEnabled,
        bool AllDevicesSupport,
        int KeyVersion
    );

    /// <summary>
    /// Unlike the envelope DTO, every field here is required, including the fingerprints and the
    /// revision.
    /// </summary>
    internal sealed record AccountKeyEnvelopeImport(
        int KeyVersion,
        string EphemeralPublicKey,
        string Ciphertext,
        string Nonce,
        string EnvelopeFingerprint,
        string RecipientPublicKeyFingerprint,
        long RecipientPublicKeyRevision
    );

    internal sealed record AccountKeyEnvelopeAcknowledgement(
        int KeyVersion,
        string EnvelopeFingerprint,
        string RecipientPublicKeyFingerprint,
        long RecipientPublicKeyRevision
    );

    private sealed partial record AccountKeyEnvelopeDto(
        int KeyVersion,
        string EphemeralPublicKey,
        string Ciphertext,
        string Nonce,
        string? EnvelopeFingerprint = null,
        string? RecipientPublicKeyFingerprint = null,
        long RecipientPublicKeyRevision = 0L
    );
}
