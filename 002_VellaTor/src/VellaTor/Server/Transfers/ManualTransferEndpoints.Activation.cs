namespace VellaTor.Server.Transfers;

using System.Data.Common;
using Microsoft.AspNetCore.Http;

internal static partial class ManualTransferEndpoints
{
    /// <summary>
    /// A delivered cross-account transfer counts as product activity for both ends, in the same
    /// lifecycle ledger events a completed sync acknowledgement writes (first_sync_success and
    /// sync_session_active), inside the caller's transaction so they commit with the delivery.
    /// Nothing is written when the server runs without a ledger.
    /// </summary>
    internal static async Task AppendTransferActivationInTransactionAsync(
        Dependencies d, DbConnection connection, DbTransaction transaction, HttpRequest request,
        string receiverDeviceId, string senderDeviceId, DateTimeOffset occurredAtUtc)
    {
        if (d.lifecycleLedger is not { } ledger)
            return;
        var clientVersion = request.Headers.TryGetValue("X-VellaTor-Client-Version", out var header)
            && !string.IsNullOrWhiteSpace(header.ToString())
            ? header.ToString()
            : "unknown";
        foreach (var deviceId in new[] { receiverDeviceId, senderDeviceId }.Distinct(StringComparer.Ordinal))
        {
            foreach (var eventType in new[] { LifecycleEventNames.FirstSyncSuccess, LifecycleEventNames.SyncSessionActive })
            {
                await ledger.AppendDeviceEventInTransactionAsync(
                    connection, transaction, deviceId, eventType, occurredAtUtc,
                    deviceId == receiverDeviceId ? clientVersion : "unknown");
            }
        }
    }
}
