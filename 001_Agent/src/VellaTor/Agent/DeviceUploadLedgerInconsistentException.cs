namespace VellaTor.Agent;

/// <summary>
/// The upload reservation ledger's identity is incomplete, invalid or changed under a running
/// agent; its reservations cannot be trusted until it is repaired by a bootstrap.
/// </summary>
internal sealed class DeviceUploadLedgerInconsistentException : IOException
{
    public DeviceUploadLedgerInconsistentException(string message)
        : base(message)
    {
    }
}
