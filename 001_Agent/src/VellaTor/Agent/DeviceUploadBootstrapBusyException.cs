namespace VellaTor.Agent;

/// <summary>The ledger identity file stayed locked by another process for the whole bootstrap wait.</summary>
internal sealed class DeviceUploadBootstrapBusyException : IOException
{
    public DeviceUploadBootstrapBusyException(Exception innerException)
        : base("The local upload reservation ledger is busy: " + innerException.Message, innerException)
    {
    }
}
