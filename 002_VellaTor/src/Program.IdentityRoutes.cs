using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the routes of the closure class <c>wt</c> that clients call: the device clipboard
    /// (Program.41; the launcher's ClipboardSyncService publishes to /clipboard, long-polls
    /// /clipboard/latest and acknowledges with /clipboard/applied and /clipboard/skipped), the
    /// account's device list and names (Program.Endpoints.Identity; the launcher's
    /// ClipboardSyncService and MacOwnKeyOwnership read GET /me/devices, AccountNameClient sends
    /// PUT /me/name and PUT /devices/{id}/name), and the folder roster and member removal
    /// (Program.34 and Program-Membership-Transitions; the launcher reads GET /folders/{id}/members
    /// and its MembershipMutationClient sends DELETE /folders/{id}/members/{userId}), and the
    /// device keys and clipboard reads of Program.42 (the launcher's ClipboardSyncService reads
    /// GET /clipboard/{eventId}, PUT /me/account-key-envelopes, GET /me/account-key-envelope and
    /// POST /me/account-key-envelope/ack; MainWindow posts /me/device-e2e-key, DeviceKeyProofClient
    /// /me/device-key-proof).
    /// </summary>
    static void MapIdentityRoutes(WebApplication app)
    {
        var handlers = new wt();
        app.MapPost("/clipboard", handlers.PublishClipboardAsync);
        app.MapGet("/clipboard/latest", handlers.GetLatestClipboardAsync);
        app.MapPost("/clipboard/applied", handlers.MarkClipboardAppliedAsync);
        app.MapPost("/clipboard/skipped", handlers.MarkClipboardSkippedAsync);
        app.MapGet("/me/devices", handlers.nby);
        app.MapPut("/me/name", handlers.nbw);
        app.MapPut("/devices/{deviceId}/name", handlers.nbv);

        var members = new ServerEndpoints();
        var membership = new RouteHandlers();
        app.MapGet("/folders/{folderId}/members", members.ListMembers);
        app.MapPost("/folders/{folderId}/members", members.AddMember);
        app.MapDelete("/folders/{folderId}/members/{userId}", membership.RemoveFolderMemberAsync);
        app.MapGet("/clipboard/{eventId:long}", membership.GetClipboardEventAsync);
        app.MapPut("/me/account-key-envelopes", membership.PutAccountKeyEnvelopesAsync);
        app.MapGet("/me/account-key-envelope", membership.GetAccountKeyEnvelopeAsync);
        app.MapPost("/me/account-key-envelope/ack", membership.AckAccountKeyEnvelopeAsync);
        app.MapPost("/me/device-e2e-key", membership.PutDeviceE2eKeyAsync);
        app.MapPost("/me/device-key-proof", membership.ProveDeviceKeyAsync);
        MapBillingRoutes(app);
    }

    /// <summary>
    /// The billing routes (under /billing, as the checkout's e-mail verify path in
    /// PublicRequestBodyLimits names it): checkout and its correlation reads (Program.29), the
    /// customer portal and the Paddle webhook (Program.30, its sender allow-list in force) and the
    /// subscription change (Program.49). Without VELLATOR_PADDLE_ENVIRONMENT and
    /// VELLATOR_PADDLE_API_KEY they answer "not configured"; with them, the Paddle loops
    /// (Program.46) run, calling Paddle or the host ServerOptions.PaddleApiBaseUrl names.
    /// </summary>
    static void MapBillingRoutes(WebApplication app)
    {
        var checkout = new EndpointHandlers();
        app.MapPost("/billing/checkout", checkout.CreateCheckoutAsync);
        app.MapPost("/billing/checkout/email", checkout.CreateEmailCheckoutAsync);
        app.MapGet("/billing/checkout/{correlationId}", checkout.GetCheckoutCorrelationAsync);
        app.MapGet("/billing/checkout/{correlationId}/conversion", checkout.GetCheckoutConversionAsync);
        app.MapPost("/billing/portal", PaddleCustomerPortal);
        app.MapPost("/billing/subscription/change", HandleChangePaddleSubscriptionAsync);
        app.MapPost("/billing/paddle/webhook", PaddleWebhook).RequireRateLimiting("paddle-webhook");

        if (string.IsNullOrWhiteSpace(paddleEnvironment) || string.IsNullOrWhiteSpace(paddleApiKey))
        {
            return;
        }

        var host = new ServerHostContext();
        _ = Task.Run(host.RunScheduledPlanChangeLoopAsync);
        if (PaddleApiClient.ShouldRunBackgroundReconciliation(
                string.Equals(options.EnvironmentName, "Testing", StringComparison.Ordinal),
                options.PublicUrl,
                Environment.GetEnvironmentVariable("VELLATOR_ALLOW_LOOPBACK_PADDLE_RECONCILE"),
                options.PaymentsMode,
                paddleEnvironment,
                Environment.GetEnvironmentVariable("VELLATOR_PADDLE_RECONCILE")))
        {
            _ = Task.Run(host.RunSubscriptionReconciliationLoopAsync);
        }
    }
}
