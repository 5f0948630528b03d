using VellaTor.Core.Email;

namespace VellaTor.Server.ShareLinks;

/// <summary>
/// Sends a share-link invitation with a bounded timeout and records a delivered event only
/// for a confirmed provider response.
/// </summary>
internal static class ShareLinkEmailDelivery
{
    /// <summary>
    /// Default wait for provider confirmation.
    /// </summary>
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Attempts delivery, then records a delivered event only for a confirmed response.
    /// A confirmation that arrives after the budget also records the delivered event.
    /// </summary>
    public static async Task<EmailDispatchOutcome> SendAsync(
        IEmailSender sender,
        string recipientEmail,
        EmailContent content,
        TimeSpan budget,
        Action<string> log,
        Func<Task> recordDelivered)
    {
        // Exceptions are logged and reported but not rethrown, so a failed event write never
        // changes the returned outcome.
        async Task RecordDeliveredAsync()
        {
            try
            {
                await recordDelivered().ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                log("[share-link-email] delivered event not recorded - " + ex.GetType().Name + ": " + ex.Message);
                VellaTor.Core.Diagnostics.Telemetry.CaptureError("Share link delivered-event write failed", ex);
            }
        }

        // The recorder is also passed in so that a confirmation arriving after the budget can
        // still record the delivered event.
        EmailDispatchOutcome outcome = await BoundedEmailDispatch.SendWithinAsync(
            sender,
            EmailMessage.For(recipientEmail, content),
            budget,
            log,
            "share-link",
            null,
            RecordDeliveredAsync);

        // Only a confirmed Delivered outcome records the event here; any other outcome returns
        // without a write.
        if (outcome == EmailDispatchOutcome.Delivered)
        {
            await RecordDeliveredAsync();
        }

        return outcome;
    }
}
