namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// This device's manual-transfer public key as it is (or is to be) published to the relay
/// (<c>/me/device-e2e-key</c>): the account scope it was read under, the exported public key,
/// and the secure-store backend generation the key was read from. Equal publications carry the
/// same key from the same store under the same scope, so a confirmed one is not posted again and
/// a publication that changed while its request was in flight is recognised.
/// </summary>
internal sealed record ManualTransferDeviceKeyPublication(
    string Scope,
    string PublicKey,
    long BackendGeneration)
{
    /// <summary>Prints the scope and generation only; the key itself stays out of logs.</summary>
    public override string ToString() => $"ManualTransferDeviceKeyPublication(generation={BackendGeneration})";
}
