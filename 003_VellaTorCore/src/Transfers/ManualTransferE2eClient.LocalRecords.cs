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
