using System;

namespace VellaTor.Core.Devices;

/// <summary>
/// Pure decision of whether a device registration may act on the device-id it supplies, factored
/// out of the HTTP handler so it can be unit-tested without spinning up the host or a database.
/// </summary>
/// <remarks>
/// <para>
/// Two kinds of caller reach the register endpoint:
/// </para>
/// <list type="bullet">
///   <item><term>A device caller</term><description>Authenticated with its own bearer device id. It may
///     act on that id, or first-register under an id that names neither an existing device nor a
///     pending join-code row.</description></item>
///   <item><term>An admin / join-code caller</term><description>No bearer id. It may name any id except
///     one that belongs to an existing device already carrying registered E2E key material.</description></item>
/// </list>
/// </remarks>
public static class DeviceRegistrationIdentity
{
    /// <summary>
    /// Stable error code returned for the <see cref="Outcome.RejectDeviceIdMismatch"/> rejection.
    /// </summary>
    public const string DeviceIdMismatchReasonCode = "device_id_mismatch";

    /// <summary>
    /// Stable error code for the <see cref="Outcome.RejectAdminExistingKeyedDevice"/> rejection: a
    /// non-bearer caller named a device that already holds registered E2E key material.
    /// </summary>
    public const string AdminExistingKeyedDeviceReasonCode = "device_already_keyed";

    /// <summary>
    /// Stable error code for the <see cref="Outcome.RejectPendingJoinDeviceId"/> rejection: a device
    /// presented an id that names a pending join-code row.
    /// </summary>
    public const string PendingJoinDeviceIdReasonCode = "device_id_pending_join";

    /// <summary>
    /// Each rejection member pairs with one of the reason-code constants above; renaming a
    /// constant's value changes what clients recognise, so add a new code instead of editing one.
    /// </summary>
    public enum Outcome
    {
        /// <summary>Treat this as continuing / first-registering under the payload's <c>device_id</c>.</summary>
        Allow,

        /// <summary>
        /// A bearer-authenticated caller named an existing device whose id differs from its bearer id.
        /// </summary>
        RejectDeviceIdMismatch,

        /// <summary>
        /// A non-bearer caller supplies a <c>device_id</c> that names an EXISTING device carrying
        /// registered E2E key material. A fresh/unknown id and a keyless row both pass.
        /// </summary>
        RejectAdminExistingKeyedDevice,

        /// <summary>
        /// A bearer-authenticated caller supplies a mismatching id that is not an existing device but
        /// names a pending join-code row.
        /// </summary>
        RejectPendingJoinDeviceId,

        /// <summary>The names the server's register route reads for the members above.</summary>
        Allowed = Allow, DeviceIdMismatch = RejectDeviceIdMismatch, PendingJoin = RejectPendingJoinDeviceId,
    }

    /// <summary>
    /// Decides whether a <c>device_id</c> supplied by a caller may be acted on.
    /// Result is <see cref="Outcome.Allow"/> for the continue/first-register paths, or
    /// <see cref="Outcome.RejectDeviceIdMismatch"/> /
    /// <see cref="Outcome.RejectAdminExistingKeyedDevice"/> / <see cref="Outcome.RejectPendingJoinDeviceId"/>
    /// when the caller presented an identity it may not act on.
    /// </summary>
    public static Outcome Decide(
        string? bearerDeviceId, string payloadDeviceId, bool deviceRowExists, bool deviceHasE2eKey,
        bool idNamedByPendingJoin = false)
    {
        // The two paths hinge only on the bearer id being null, not empty: an empty bearer string
        // is still treated as a device caller and compared ordinally.
        if (bearerDeviceId is not null)
        {
            // Device caller: its own id is always fine; another id may only be first-registered when it
            // names neither an existing device nor a pending join-code row.
            if (string.Equals(bearerDeviceId, payloadDeviceId, StringComparison.Ordinal))
                return Outcome.Allow;

            // A bearer id is never let onto another device's row, whether or not that row has a
            // key; the E2E key flag only matters on the non-bearer path below.
            if (deviceRowExists)
                return Outcome.RejectDeviceIdMismatch;

            // Reached only for a mismatching id with no device row, so a device may claim a
            // brand-new id. The pending-join check stops it from taking an id held by an
            // outstanding join-code row. The flag defaults to false, so a caller that omits it
            // lets such an id through.
            return idNamedByPendingJoin
                ? Outcome.RejectPendingJoinDeviceId
                : Outcome.Allow;
        }

        // Admin / join-code caller: an id that names an existing device with registered E2E key
        // material is refused; a fresh id or a keyless row passes.
        return deviceRowExists && deviceHasE2eKey
            ? Outcome.RejectAdminExistingKeyedDevice
            : Outcome.Allow;
    }
}
