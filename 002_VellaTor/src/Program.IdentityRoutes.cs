using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the routes of the closure class <c>ClientCallHandlers</c> that clients call: the device clipboard
    /// (Program.ClipboardEndpoints; the launcher's ClipboardSyncService publishes to /clipboard, long-polls
    /// /clipboard/latest and acknowledges with /clipboard/applied and /clipboard/skipped), the
    /// account's device list and names (Program.Endpoints.Identity; the launcher's
    /// ClipboardSyncService and MacOwnKeyOwnership read GET /me/devices, AccountNameClient sends
    /// PUT /me/name and PUT /devices/{id}/name), and the folder roster and member removal
    /// (Program.SyncProgressAndMembers and Program-Membership-Transitions; the launcher reads GET /folders/{id}/members
    /// and its MembershipMutationClient sends DELETE /folders/{id}/members/{userId}; its
    /// FolderSubscriptionClient reads GET /folders/{id}/subscriptions), and the
    /// device keys and clipboard reads of Program.ClipboardHistoryAndAccountKeys (the launcher's ClipboardSyncService reads
    /// GET /clipboard/{eventId}, PUT /me/account-key-envelopes, GET /me/account-key-envelope and
    /// POST /me/account-key-envelope/ack; MainWindow posts /me/device-e2e-key, DeviceKeyProofClient
    /// /me/device-key-proof), and the agent's legacy sync changes of Program.LegacyDeleteAndRename (POST /rename,
    /// POST /delete and POST /changes/batch, in the folder its X-Folder-Id names), the contact
    /// nickname (AccountNameClient: PUT /me/contacts/{id}/nickname) and the key custody reads and
    /// writes of Program.KeyEnvelopes's MetadataEndpoints (ClipboardSyncService and the folder key flows:
    /// the account-key grants under both paths clients use, the folder-key envelopes, their ack and
    /// rearm, the pending folder-key grants, the clipboard E2E policy and toggle).
    /// </summary>
    static void MapIdentityRoutes(WebApplication app)
    {
        var handlers = new ClientCallHandlers();
        app.MapPost("/clipboard", handlers.PublishClipboardAsync);
        app.MapGet("/clipboard/latest", handlers.GetLatestClipboardAsync);
        app.MapPost("/clipboard/applied", handlers.MarkClipboardAppliedAsync);
        app.MapPost("/clipboard/skipped", handlers.MarkClipboardSkippedAsync);
        app.MapPost("/rename", handlers.HandleLegacyRenameAsync);
        app.MapPost("/delete", handlers.HandleLegacyDeleteAsync);
        app.MapPost("/changes/batch", handlers.ApplyChangesBatchAsync);
        app.MapGet("/me/devices", handlers.HandleListMyDevicesAsync);
        // The account's plan, quota and billing state (Program.DeviceAndUserEndpoints); the launcher, the agent and
        // 003's TransferSendAdmission read it.
        app.MapGet("/me/quota", (HttpRequest request) => GetCurrentUserQuota(request, options, metadataDbPath, paddleCatalog!));
        app.MapPut("/me/name", handlers.HandleSetAccountNameAsync);
        app.MapPut("/devices/{deviceId}/name", handlers.HandleDeviceRenameAsync);
        app.MapPut("/me/contacts/{contactUserId}/nickname", handlers.HandleSetContactNicknameAsync);

        var keys = new MetadataEndpoints();
        app.MapGet("/me/account-key-grants/pending", keys.ListClipboardKeyTargetsAsync);
        app.MapGet("/me/account-key/pending-grants", keys.ListClipboardKeyTargetsAsync);
        app.MapPut("/me/folder-key-envelopes", keys.PutFolderKeyEnvelopesAsync);
        app.MapGet("/me/folder-key-envelope", keys.GetFolderKeyEnvelopeAsync);
        app.MapPost("/me/folder-key-envelope/ack", keys.AcknowledgeFolderKeyEnvelopeAsync);
        app.MapPost("/me/folder-key-envelope/rearm", keys.RearmFolderKeyEnvelopeAsync);
        app.MapGet("/me/folder-key/pending-grants", keys.ListPendingFolderKeyGrantsAsync);
        app.MapGet("/me/clipboard-e2e-policy", keys.GetClipboardE2ePolicyAsync);
        app.MapPost("/me/clipboard-e2e", keys.SetClipboardE2eAsync);

        var members = new ServerEndpoints();
        var membership = new RouteHandlers();
        app.MapGet("/folders/{folderId}/members", members.ListMembers);
        app.MapPost("/folders/{folderId}/members", members.AddMember);
        app.MapDelete("/folders/{folderId}/members/{userId}", membership.RemoveFolderMemberAsync);
        // The caller's devices and whether each receives the folder (FolderSubscriptionClient).
        app.MapGet("/folders/{folderId}/subscriptions", membership.GetFolderSubscriptionsAsync);
        app.MapGet("/clipboard/{eventId:long}", membership.GetClipboardEventAsync);
        // The transfers screen's clipboard history (MainWindow.45's records/received/{device}
        // through ManualFilesApiUrls): the calling device's recent events and their applies.
        app.MapGet("/manual-files/records/received/{deviceId}", membership.ListClipboardEventsAsync);
        app.MapPut("/me/account-key-envelopes", membership.PutAccountKeyEnvelopesAsync);
        app.MapGet("/me/account-key-envelope", membership.GetAccountKeyEnvelopeAsync);
        app.MapPost("/me/account-key-envelope/ack", membership.AckAccountKeyEnvelopeAsync);
        app.MapPost("/me/device-e2e-key", membership.PutDeviceE2eKeyAsync);
        app.MapPost("/me/device-key-proof", membership.ProveDeviceKeyAsync);
        MapBillingRoutes(app);
        MapTunnelRoutes(app);
        MapRemoteBrowseRoutes(app);
        MapAgentCommandRoutes(app);
    }

    /// <summary>
    /// Agent commands (Program.BrowseAndAgentCommands's RelayEndpoints and Program.RuntimeLoops's ServerRuntime): the launcher
    /// queues a command for another device of its account (ServerFolderService) and reads it back;
    /// the target device's agent polls its queue and acks each command.
    /// </summary>
    static void MapAgentCommandRoutes(WebApplication app)
    {
        var relay = new RelayEndpoints();
        var runtime = new ServerRuntime();
        app.MapPost("/devices/{deviceId}/commands", relay.CreateAgentCommandAsync);
        app.MapGet("/devices/{deviceId}/commands/pending", relay.PollAgentCommandsAsync);
        app.MapGet("/commands/{commandId}", runtime.GetAgentCommandAsync);
        app.MapPost("/commands/{commandId}/ack", runtime.AckAgentCommandAsync);
    }

    /// <summary>
    /// Remote browse between two devices (Program.BrowseAndAgentCommands's RelayEndpoints): the requester asks for a
    /// listing or a file on a target device, the target's agent polls its queue and posts the
    /// answer, the requester reads it. No client or handler names these paths; they are chosen
    /// here from the handlers' parameters (the target device, the request id).
    /// </summary>
    static void MapRemoteBrowseRoutes(WebApplication app)
    {
        var relay = new RelayEndpoints();
        app.MapPost("/devices/{deviceId}/browse", relay.CreateBrowseRequestAsync);
        app.MapGet("/devices/{deviceId}/browse/pending", relay.PollBrowseRequestsAsync);
        app.MapPost("/browse/{requestId}/result", relay.SubmitBrowseResultAsync);
        app.MapGet("/browse/{requestId}", relay.GetBrowseRequestAsync);
        app.MapGet("/browse/{requestId}/file", relay.DownloadBrowseFileAsync);
    }

    /// <summary>
    /// The remote-access tunnel broker's websocket routes (Program.EndpointHandlers's EndpointHandlers over
    /// TunnelBroker): a target device holds /v1/tunnel/control open, an initiator asks for a tunnel
    /// with /v1/tunnel/open?target={deviceId}&amp;port=22, and the target dials back on
    /// /v1/tunnel/data/{tunnelId}, the one path TunnelBroker names; the other two follow it (its
    /// older twin TunnelBroker.HeldCopy named the three .../control, .../open and .../data).
    /// </summary>
    static void MapTunnelRoutes(WebApplication app)
    {
        var tunnel = new EndpointHandlers();
        app.MapGet("/v1/tunnel/control", tunnel.HandleTunnelControlAsync);
        app.MapGet("/v1/tunnel/open", tunnel.HandleTunnelOpenAsync);
        app.MapGet("/v1/tunnel/data/{tunnelId}", tunnel.HandleTunnelDataAsync);
        // The launcher's remote access asks whether a device's control channel is live (?target=).
        app.MapGet("/v1/tunnel/target", tunnel.GetTunnelTargetInfoAsync);
    }

    /// <summary>
    /// The billing routes (under /billing, as the checkout's e-mail verify path in
    /// PublicRequestBodyLimits names it): checkout and its correlation reads (Program.EndpointHandlers), the
    /// customer portal and the Paddle webhook (Program.BillingStatusAndReleases, its sender allow-list in force) and the
    /// subscription change (Program.SubscriptionChange). Without VELLATOR_PADDLE_ENVIRONMENT and
    /// VELLATOR_PADDLE_API_KEY they answer "not configured"; with them, the Paddle loops
    /// (Program.PlanLoopsAndRegistration) run, calling Paddle or the host ServerOptions.PaddleApiBaseUrl names.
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
