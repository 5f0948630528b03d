/*
 * Checks a version-2 manual transfer batch manifest for this device and returns null when it
 * passes, or an error code string when it fails. A first pass checks the manifest on its own: the
 * header fields, the owner and receiver against the operation context, and each slot's index,
 * revision, state, identifiers, sizes and hex hashes. When a previous manifest is given, a second
 * pass requires the batch identity and each slot's transfer, wire file details and digest to stay
 * the same. In that pass a slot's state may change only with a higher revision. Both passes share
 * SafeId and the wire helpers.
 */
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static class ManualTransferBatchV2Validator
{
    internal static string? Validate(
        ManualTransferBatchManifestV2? value,
        TransferOperationContext context,
        ManualTransferBatchManifestV2? previous = null)
    {
        // OriginalItemCount must be between 2 and 100, and Slots must hold exactly that many
        // entries. The owner is matched to the context without regard to case, but the receiver
        // device must match exactly. The two timestamps only have to parse.
        if (value is null ||
            value.ProtocolVersion != 2 ||
            !SafeId(value.BatchId) ||
            !SafeId(value.ClientBatchId) ||
            !SafeId(value.SenderDeviceId) ||
            !SafeId(value.ReceiverDeviceId) ||
            !string.Equals(
                value.OwnerAccountId,
                context.OwnerAccountId,
                StringComparison.OrdinalIgnoreCase) ||
            value.ReceiverDeviceId != context.DeviceId ||
            value.ManifestIdentity is null ||
            value.ManifestIdentity.Length != 64 ||
            !value.ManifestIdentity.All(Uri.IsHexDigit) ||
            value.ManifestRevision < 1 ||
            value.OriginalItemCount is < 2 or > 100 ||
            value.Slots is null ||
            value.Slots.Count != value.OriginalItemCount ||
            value.Status is not ("committed" or "expired") ||
            !DateTimeOffset.TryParse(value.CreatedAtUtc, out _) ||
            !DateTimeOffset.TryParse(value.ExpiresAtUtc, out _))
            return "batch_manifest_invalid";

        // The set uses ordinal comparison, so a transfer id repeated in two slots rejects the
        // manifest, while ids that differ only in case count as distinct.
        var seenTransferIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < value.Slots.Count; index++)
        {
            var slot = value.Slots[index];
            // Each slot's Index must equal its position, and its StateRevision must lie between 1
            // and the manifest revision; for example, manifest revision 3 allows slot revisions 1
            // to 3.
            if (slot is null ||
                slot.Index != index ||
                slot.StateRevision < 1 ||
                slot.StateRevision > value.ManifestRevision ||
                (slot.State != "available" && !ManualTransferBatchV2.IsTerminal(slot.State)))
                return "batch_manifest_invalid";

            if (slot.TransferId is not null)
            {
                if (!SafeId(slot.TransferId) || !seenTransferIds.Add(slot.TransferId))
                    return "batch_manifest_invalid";
            }

            // Every slot needs a transfer id, a file name, a non-negative size and a 64-digit hex
            // content hash. The only exception is a "legacy_unavailable" slot with no transfer id;
            // if such a slot has an id, it must meet the full rule.
            if ((slot.State != "legacy_unavailable" || slot.TransferId is not null) &&
                (slot.TransferId is null ||
                 string.IsNullOrWhiteSpace(slot.FileName) ||
                 slot.SizeBytes is null or < 0 ||
                 slot.ContentHash is not { Length: 64 } ||
                 !slot.ContentHash.All(Uri.IsHexDigit)))
                return "batch_manifest_invalid";
            // Optional fields are checked only when present. An E2eDigest beside an E2e payload
            // must equal the digest computed from its admission, compared ordinally, so hex case
            // must match.
            if (slot.SizeBytes is < 0 ||
                (slot.ContentHash is not null &&
                 (slot.ContentHash.Length != 64 || !slot.ContentHash.All(Uri.IsHexDigit))) ||
                slot.WireSizeBytes is < 0 ||
                (slot.WireContentHash is not null &&
                 (slot.WireContentHash.Length != 64 ||
                  !slot.WireContentHash.All(Uri.IsHexDigit))) ||
                (slot.WireFileName is not null && string.IsNullOrWhiteSpace(slot.WireFileName)) ||
                (slot.E2eDigest is not null &&
                 (slot.E2eDigest.Length != 64 || !slot.E2eDigest.All(Uri.IsHexDigit))) ||
                (slot.E2e is not null && slot.E2eDigest is not null &&
                 !string.Equals(slot.E2e.Admission.Digest(), slot.E2eDigest, StringComparison.Ordinal)))
                return "batch_manifest_invalid";
        }

        // AvailableCount must equal the number of slots whose state is exactly "available".
        if (value.AvailableCount != value.Slots.Count(s => s.State == "available"))
            return "batch_manifest_invalid";
        if (previous is null) return null;

        // Identity fields are compared exactly, so here OwnerAccountId is case-sensitive.
        // ManifestRevision may stay the same but may not go down.
        if (value.BatchId != previous.BatchId ||
            value.ClientBatchId != previous.ClientBatchId ||
            value.OriginalItemCount != previous.OriginalItemCount ||
            value.OwnerAccountId != previous.OwnerAccountId ||
            value.SenderDeviceId != previous.SenderDeviceId ||
            value.ReceiverDeviceId != previous.ReceiverDeviceId ||
            value.ManifestIdentity != previous.ManifestIdentity ||
            value.CreatedAtUtc != previous.CreatedAtUtc ||
            value.ExpiresAtUtc != previous.ExpiresAtUtc ||
            value.ManifestRevision < previous.ManifestRevision)
            return "batch_manifest_identity_changed";

        // Slots are paired by position across the two manifests.
        for (var index = 0; index < value.Slots.Count; index++)
        {
            var oldSlot = previous.Slots[index];
            var newSlot = value.Slots[index];
            // The wire values fall back to the plain fields, so a slot that gains a WireFileName
            // equal to its FileName still matches. A terminal state can never change, and an
            // unchanged state must keep its revision. A change needs both revisions to rise: old
            // "available" at revision 2 in manifest 2 may become terminal at revision 3 in
            // manifest 3, but not at slot revision 2.
            if (oldSlot.TransferId != newSlot.TransferId ||
                WireName(oldSlot) != WireName(newSlot) ||
                WireSize(oldSlot) != WireSize(newSlot) ||
                !string.Equals(
                    WireHash(oldSlot),
                    WireHash(newSlot),
                    StringComparison.OrdinalIgnoreCase) ||
                oldSlot.E2eDigest != newSlot.E2eDigest ||
                newSlot.StateRevision < oldSlot.StateRevision ||
                (ManualTransferBatchV2.IsTerminal(oldSlot.State) &&
                 oldSlot.State != newSlot.State) ||
                (oldSlot.State == newSlot.State &&
                 oldSlot.StateRevision != newSlot.StateRevision) ||
                (oldSlot.State != newSlot.State &&
                 (value.ManifestRevision <= previous.ManifestRevision ||
                  newSlot.StateRevision <= oldSlot.StateRevision)))
                return "batch_manifest_identity_changed";
        }

        return null;
    }

    /// <summary>
    /// SafeId accepts 1 to 128 characters made of letters, digits, '-' or '_'. char.IsLetterOrDigit
    /// also admits non-ASCII letters and digits.
    /// </summary>
    internal static bool SafeId(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        value.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The wire helpers prefer the wire-side value and fall back to the plain one when it is null.
    /// </summary>
    private static string? WireName(ManualTransferBatchSlotV2 slot) =>
        slot.WireFileName ?? slot.FileName;

    private static long? WireSize(ManualTransferBatchSlotV2 slot) =>
        slot.WireSizeBytes ?? slot.SizeBytes;

    private static string? WireHash(ManualTransferBatchSlotV2 slot) =>
        slot.WireContentHash ?? slot.ContentHash;
}
