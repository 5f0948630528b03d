namespace VellaTor.Core.Devices;

/// <summary>
/// Whether a device's credential may still act. Active is zero, so an unset value never blocks.
/// </summary>
public enum DeviceRevocationResult
{
    /// <summary>The device is registered and not revoked.</summary>
    Active = 0,
    /// <summary>The device was removed from its account; its requests are refused.</summary>
    DeviceRevoked = 1,
    /// <summary>The account is being deleted; only the routes that finish or cancel that may run.</summary>
    AccountDeletionPending = 2,
}
