namespace VellaTor.Core.Transfers;

public sealed partial class ManualContactBatchE2eClient
{
    /// <summary>
    /// Asks the relay for the admission it holds for this device's batch (by client batch id,
    /// recipient and manifest identity). Null when the relay knows no such batch; any answer that
    /// does not bind exactly this relay, batch, recipient and this account's own key set is refused.
    /// </summary>
    async Task<ManualContactBatchAdmittedBinding?> GetAdmittedBindingCoreAsync(ManualTransferControl control,
        string recipientUserId, string clientBatchId, string manifestIdentity, CancellationToken ct)
    {
        CheckCurrent(ct);
        ManualTransferE2eProtocol.Id(recipientUserId);
        ManualTransferE2eProtocol.Id(clientBatchId);
        await _owner.EnsureRegisteredAsync(control, ct);
        var lookup = await RequestAsync<ManualContactBatchAdmittedLookup>(control, HttpMethod.Get,
            "/admitted-binding?clientBatchId=" + Uri.EscapeDataString(clientBatchId) +
            "&recipientUserId=" + Uri.EscapeDataString(recipientUserId) +
            "&manifestIdentity=" + Uri.EscapeDataString(manifestIdentity), null, ct);
        if (lookup.Outcome == "unknown")
        {
            ManualContactBatchProtocol.Require(lookup.Binding is null, "contact_batch_admitted_binding_invalid");
            return null;
        }
        ManualContactBatchProtocol.Require(lookup.Outcome == "found" && lookup.Binding is not null,
            "contact_batch_admitted_binding_invalid");
        var binding = lookup.Binding!;
        ManualContactBatchProtocol.Require(binding.ApiVersion == 1 && binding.CryptoVersion == 2 &&
            binding.Relay == Relay && binding.ClientBatchId == clientBatchId &&
            binding.RecipientUserId == recipientUserId && binding.ManifestIdentity == manifestIdentity &&
            binding.Sender.ParticipantId == Participant && binding.Recipient.ParticipantId != Participant &&
            binding.RelationshipPermissionGeneration > 0, "contact_batch_admitted_binding_invalid");
        using (var local = await _local(ct))
        {
            _owner.RequireLocal(local);
            ManualContactBatchProtocol.Root(local!.ExportPublic(), Relay, binding.Sender.ParticipantId,
                binding.Sender.KeySetId, binding.Sender.KeySetHash);
        }
        var recipient = await _owner.TrustedAsync(binding.Recipient.ParticipantId, ct, null, SenderTrust.PinnedOnly);
        _owner.RequireRoot(binding.Recipient, recipient);
        CheckCurrent(ct);
        return binding;
    }
}
