namespace VellaTor.Core.Transfers;

/// <summary>
/// The end-to-end encryption side of a manual transfer as the uploader needs it: a check that
/// the signed-in session is still the one the client was made for, and payload preparation.
/// </summary>
public interface IManualTransferE2eClient
{
    /// <summary>Throws when cancelled or when the session changed since the client was created.</summary>
    void CheckCurrent(CancellationToken ct);

    /// <summary>Encrypts the file for the receiver and admits it with the relay.</summary>
    Task<ManualTransferPreparedPayload> PrepareAsync(ManualTransferControl control, string sourcePath,
        string fileName, string operationId, string receiverDeviceId, string? recipientUserId, string? note,
        CancellationToken ct, string clientBatchId = "", int batchIndex = -1);
}
