using System.Net;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Classifies a refused delivery-receipt acknowledgement: what the network, the session or a busy relay
/// refused is retried; what the relay refused for this receipt itself cannot be confirmed by retrying.
/// </summary>
internal static class ReadyReceiptAckRefusal
{
    internal static ReceivedTransferAckClientOutcome Classify(HttpStatusCode status, string? refusalCode)
    {
        var code = (int)status;
        // No status (transport failure), an expired session, a timeout, throttling and server errors
        // say nothing about the receipt.
        if (code == 0 || status is HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            || code >= 500)
            return ReceivedTransferAckClientOutcome.Retryable;
        // A relay that no longer holds the row has nothing left to confirm.
        if (status is HttpStatusCode.NotFound)
            return ReceivedTransferAckClientOutcome.Confirmed;
        // Any other client error is the relay's verdict on this receipt; a structured refusal code
        // asking for sign-in is the session's, not the receipt's.
        return refusalCode == "manual_e2e_sign_in_required"
            ? ReceivedTransferAckClientOutcome.Retryable
            : ReceivedTransferAckClientOutcome.Unconfirmable;
    }
}
