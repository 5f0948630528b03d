using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the handlers the launcher's InviteService calls and nothing mapped yet: the invite
    /// status, resolve and revoke (Program.InvitesAndJoinRequests, Program.InviteStatusAndForms), the device revoke and clipboard flag
    /// (Program.Endpoints.Identity, Program.DeviceAndUserEndpoints), the member role, accept and the folder's pending
    /// invites (Program.SyncProgressAndMembers, Program-Membership-Transitions), and the device join requests
    /// (Program.InvitesAndJoinRequests); the launcher sends one decide call that picks the approve or deny handler.
    /// </summary>
    static void MapLauncherRoutes(WebApplication app)
    {
        var handlers = new ClientCallHandlers();
        var members = new ServerEndpoints();
        var membership = new RouteHandlers();
        app.MapGet("/invites/{inviteId}/status", (string inviteId) =>
            GetInviteStatusAsync(inviteId, options, app, releaseCatalog, metadataDbPath, locker, storageRoot));
        app.MapPost("/invites/resolve", handlers.ResolveInviteAsync);
        app.MapPost("/invites/{inviteId}/revoke", (HttpRequest request, string inviteId, RevokeInviteRequest payload) =>
            HandleInviteRevokeAsync(request, inviteId, payload, options, app, releaseCatalog, metadataDbPath, locker, storageRoot));
        app.MapPost("/devices/{deviceId}/revoke", handlers.HandleDeviceRevokeAsync);
        app.MapPut("/devices/{deviceId}/clipboard", (HttpRequest request, string deviceId, VellaTor.Core.Auth.DeviceClipboardRequest payload) =>
            UpdateDeviceClipboardState(request, deviceId, payload, options, metadataDbPath));
        app.MapPut("/folders/{folderId}/members/{userId}/role", members.UpdateMemberRole);
        app.MapPost("/folders/{folderId}/members/{userId}/accept", membership.AcceptFolderMemberAsync);
        app.MapGet("/folders/{folderId}/invites", members.ListPendingInvites);
        app.MapGet("/device-join-requests", handlers.ListDeviceJoinRequestsAsync);
        app.MapPost("/device-join-requests/{id}/decide", async (HttpRequest request, string id) =>
        {
            // The deny handler reads the body again for its reason, so the body is buffered and rewound.
            request.EnableBuffering();
            using var body = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted);
            request.Body.Position = 0;
            var decision = body.RootElement.TryGetProperty("decision", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            return decision switch
            {
                "approve" => await handlers.ApproveDeviceJoinRequestAsync(request, id),
                "deny" => await handlers.DenyDeviceJoinRequestAsync(request, id),
                _ => Results.BadRequest("decision must be approve or deny"),
            };
        });
    }
}
