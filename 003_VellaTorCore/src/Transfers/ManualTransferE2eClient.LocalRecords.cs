using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualTransferE2eClient
{
    /// <summary>Largest local record (inbox payload, replay binding) read back from disk.</summary>
    private const int MaxLocalRecordBytes = 1024 * 1024;

    /// <summary>Idle bound for contact-batch response bodies (error bodies and downloads).</summary>
    internal TimeSpan ContactBodyIdleTimeout { get; set; } = TspuTransportBudget.DefaultStreamIdleTimeout;

    /// <summary>Test seam: supplies the staging stream for a contact-batch download.</summary>
    internal Func<string, Stream>? CreateContactStagedWireForTests { get; set; }

    /// <summary>
    /// The listing projection's form: a row met in a relay listing is opened as a poll (poll
    /// keys, no registration refresh), as the listing handler always did.
    /// </summary>
    public Task<ManualTransferReceivedPayload> ReceiveMetadataAsync(ManualTransferControl control, string transferId,
        ManualTransferKeyEnvelope envelope, bool requireAcceptance, CancellationToken ct, SenderTrust senderTrust,
        bool? allowMissingRelayId) =>
        ReceiveMetadataAsync(control, transferId, envelope, requireAcceptance, ct, senderTrust, poll: allowMissingRelayId == true);

    /// <summary>
    /// Checks a send the relay lists as made by this device whose local send state is gone: the
    /// envelope must bind this relay, account, device and transfer, and its admission must verify
    /// under this account's key. False when it verifies only under an earlier account key.
    /// </summary>
    public async Task<bool> VerifyOwnOrphanSentAsync(string transferId, ManualTransferKeyEnvelope envelope, CancellationToken ct)
    {
        CheckCurrent(ct);
        ManualTransferE2eProtocol.Id(transferId);
        envelope.ValidateManifest();
        var context = envelope.Admission.Context;
        ManualTransferE2eProtocol.Require(
            context.Relay == Relay && context.SenderAccount == Participant &&
            context.SenderDeviceBinding == ManualTransferE2eProtocol.DeviceBinding(Relay, Participant, DeviceId, context.OperationId),
            "manual_e2e_send_binding_invalid");
        using var local = await _loadLocal(ct);
        RequireLocal(local);
        try
        {
            envelope.Admission.Verify(local!.ExportPublic());
            return true;
        }
        catch (ManualTransferE2eException error) when (error.Code == "manual_e2e_sender_key_changed")
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a record this client wrote under its root. A missing, oversized or malformed record
    /// is unavailable local state, never a partial value.
    /// </summary>
    private static T ReadLocalRecord<T>(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxLocalRecordBytes)
            throw new ManualTransferE2eException("manual_e2e_local_state_unavailable");
        return ManualTransferE2eProtocol.Decode<T>(File.ReadAllBytes(path), MaxLocalRecordBytes);
    }
}
