namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Resolves cleanup for one named payload blob against the store that holds its reservations.
    /// </summary>
    private sealed partial class NamedPayloadCleanupScope
    {
        private readonly DurableUploadReservationStore store;
        private readonly string payloadBlobName;

        internal NamedPayloadCleanupScope(DurableUploadReservationStore store, string payloadBlobName)
        {
            this.store = store;
            this.payloadBlobName = payloadBlobName;
        }
    }
}
