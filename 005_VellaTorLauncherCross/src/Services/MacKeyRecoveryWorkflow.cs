/*
 * The vocabulary for macOS key recovery: how preparing this device's own keys ended, how a whole
 * recovery ended, and custody contracts for recipients, fresh shares and fresh folders.
 * Unavailable is member zero of both enums, so it is their default.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum MacOwnKeyPreparation
{
    Unavailable,
    Prepared,
    Conflict,
    WrongBinding,
    Corrupt,
    Interrupted,
    NoExistingKeys,
    Superseded,
}

internal enum MacKeyRecoveryResult
{
    Unavailable,
    Cancelled,
    Changed,
    NoExistingKeys,
    AccessRestored,
    ConfirmationRequired,
    Prepared,
    Conflict,
    Restarting,
    PausedForRestart,
    FileCustodyActive,
    ActivationUnresolved,
    Imported,
    AlreadyUsesDeviceKey,
}

internal interface IMacRecipientCustody
{
    bool HasVerifiedRecipientLane { get; }
    bool IsRecipientPending(string accountId, string serverUrl, string deviceId, string name);
    bool ImportRecipient(string accountId, string serverUrl, string deviceId, MacRecipientEnvelope envelope);
}

internal interface IMacFreshShareCustody
{
    SecureStoreRead<string> CreateFreshShareOperation(string accountId, string serverUrl);
    bool StoreFreshShareFragment(string accountId, string serverUrl,
        string operationId, string linkId, string fragment, string fileName, long plainSize,
        string note);
}

internal interface IMacFreshFolderCustody
{
    /// <summary>
    /// requestId is optional when creating but required when completing, and completing also names
    /// the resulting folder.
    /// </summary>
    SecureStoreRead<string> CreateFreshFolderOperation(string accountId, string serverUrl, string? requestId = null);
    bool CompleteFreshFolderOperation(string accountId, string serverUrl, string requestId, string folderId);
}
