/*
 * Normalizes the values that identify a manual transfer upload into a record, and pairs a byte
 * count with a SHA-256 string for file content.
 */
namespace VellaTor.Core.Transfers;

public sealed record ManualTransferUploadContentFingerprint(long SizeBytes, string Sha256);

public sealed record ManualTransferUploadBinding(string ServerUrl, string ClientTransferId, string FileName, string ReceiverDeviceId, string RecipientUserId, string NoteText)
{

    public static ManualTransferUploadBinding Create(string serverUrl, string clientTransferId, string fileName, string receiverDeviceId, string recipientUserId, string noteText) =>
        new(
                serverUrl.Trim().TrimEnd('/'),
                clientTransferId.Trim(),
                fileName,
                string.IsNullOrWhiteSpace(recipientUserId) ? receiverDeviceId : string.Empty,
                string.IsNullOrWhiteSpace(recipientUserId) ? null : recipientUserId.Trim(),
                TransferNoteText.Validate(noteText).Text);

}
