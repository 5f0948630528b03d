using System.Data.Common;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;

/// <summary>Device registration inside a caller's transaction, under the name the registration scope uses.</summary>
internal partial class Program
{
    /// <summary>
    /// Registers or updates the device on the caller's connection and transaction (the caller
    /// commits): the same write as the connection overload of <c>UpsertDeviceAsync</c>, which
    /// stamps the row with its own current time, so <paramref name="nowUtc"/> only orders the call.
    /// </summary>
    internal static async Task<DeviceRegistrationRecord> UpsertDeviceRegistrationInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        DateTimeOffset nowUtc,
        bool allowUnrevoke,
        bool? e2eSupported,
        string? e2ePublicKey,
        bool? clipboardE2eSupported,
        bool? isServerAgent,
        bool? fullFolderSyncSupported,
        string trafficType,
        LifecycleLedgerService? lifecycleLedger,
        string clientVersion,
        CancellationToken cancellationToken,
        EmailDeviceBindingProof? emailBindingProof,
        ContactClipboardKeysetStore.TrustedDeviceKeyReplacement? trustedReplacement,
        Func<bool, bool>? isMonetizationEnabledForAccount) =>
        await UpsertDeviceAsync(
            connection,
            transaction,
            deviceId,
            userId,
            deviceName,
            platform,
            publicKey,
            e2eSupported,
            e2ePublicKey,
            clipboardE2eSupported,
            isServerAgent,
            clientVersion,
            allowUnrevoke,
            lifecycleLedger,
            fullFolderSyncSupported,
            trafficType,
            emailBindingProof,
            isMonetizationEnabledForAccount,
            trustedReplacement,
            cancellationToken);
}
