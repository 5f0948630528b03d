namespace VellaTor.Agent;

/// <summary>
/// The upload reservation ledger has no identity yet: the launcher has not run
/// <c>init-upload-budget</c> for this device, so uploads wait for that bootstrap.
/// </summary>
internal sealed class DeviceUploadLedgerNotBootstrappedException : IOException
{
    public DeviceUploadLedgerNotBootstrappedException()
        : base("The local upload reservation ledger has not been bootstrapped.")
    {
    }
}
