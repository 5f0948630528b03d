namespace VellaTor.Server;

/// <summary>
/// Whether a device registration may go on for a device id that may have been revoked: a revoked
/// id is only registered again when its owner re-registers it; otherwise it is refused.
/// </summary>
internal static class DeviceRegistrationGuard
{
    internal enum Outcome
    {
        /// <summary>The registration goes on.</summary>
        Proceed,
        /// <summary>The device id was revoked and no owner re-registers it.</summary>
        RefuseRevokedWithoutOwner,
    }

    internal static Outcome Decide(bool deviceRevoked, bool ownerReRegisters) =>
        deviceRevoked && !ownerReRegisters ? Outcome.RefuseRevokedWithoutOwner : Outcome.Proceed;
}
