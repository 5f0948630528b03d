/*
 * Holds, as a record, the read-only list of device id strings reported as recovered.
 */
using System.Text.Json;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public sealed record ManualTransferRehomeRecoveryResponse(
    IReadOnlyList<string> RecoveredDeviceIds);
