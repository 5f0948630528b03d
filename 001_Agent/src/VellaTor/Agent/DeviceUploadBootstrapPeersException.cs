namespace VellaTor.Agent;

/// <summary>
/// The ledger bootstrap was refused because other agent processes may still use the ledger or
/// own reservations in it; it is retried once they are gone.
/// </summary>
internal sealed class DeviceUploadBootstrapPeersException : IOException
{
    public DeviceUploadBootstrapPeersException(string message)
        : base(message)
    {
    }
}
