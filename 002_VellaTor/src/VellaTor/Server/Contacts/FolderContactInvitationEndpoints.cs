/*
 * Registers a POST endpoint through which a signed-in user invites one of their contacts to a
 * folder. The handler checks the bearer session, then the contacts feature flag, then the folder
 * id, target and role. It then creates the invitation in the metadata store while holding a write
 * lease for that folder. Each store outcome becomes an HTTP result, and error responses carry a
 * machine-readable reasonCode extension.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.Contacts;

internal static class FolderContactInvitationEndpoints
{
 public static WebApplication MapFolderContactInvitationEndpoints(this WebApplication app, string metadataDbPath, Func<HttpRequest,Task<(AuthAccessValidation,IResult?)>> requireBearerSession, bool contactsV1Enabled, Func<string,Task<bool>> monetizationEnabledForUser, WriteLockManager writeLock)
 {
 app.MapPost("/folders/{folderId}/contact-invitations", async (HttpRequest request,string folderId,ContactFolderInvitationRequest payload,CancellationToken cancellationToken)=>{
 // Authentication runs before the feature flag check, so an unauthenticated caller gets the
 // session failure even when contacts are disabled.
 var(session, failure)=await requireBearerSession(request); if(failure is not null)return failure;
 if(!contactsV1Enabled)return ContactsEndpoints.ContactsUnavailable();
 string fid=(folderId??string.Empty).Trim(), targetUserId=(payload.ContactUserId??string.Empty).Trim();
 if(string.IsNullOrWhiteSpace(fid)||string.IsNullOrWhiteSpace(targetUserId))return Problem(400,"Invalid request","folderId and contactUserId are required.","invalid_request");
 // A blank role falls back to "member", while a non-blank role the vocabulary rejects stays null
 // and is answered with invalid_role.
 string? role = FolderRoleVocabulary.NormalizeGrantableStorageRole(payload.Role)
 ?? (string.IsNullOrWhiteSpace(payload.Role) ? "member" : null);
 if(role is null)return Problem(400,"Invalid role","Allowed roles: member, viewer. Owner grants require a dedicated ownership-transfer flow.","invalid_role");
 // The comparison is ordinal, so ids that differ only in case count as different accounts and pass
 // this check.
 if(string.Equals(targetUserId,session.UserId,StringComparison.Ordinal))return Problem(400,"Cannot invite yourself","A folder cannot be shared with its own account.","self_invitation");
 // The lease is keyed by the trimmed folder id, so concurrent invitations for the same folder run
 // one at a time; the finally block releases it on every return path.
 WriteLease invitationLease=await writeLock.WaitAsync(fid);
 try {
 // A missing idempotency key is passed on as an empty string.
 var outcome=await FolderContactInvitationStore.CreateAsync(metadataDbPath,fid,session.UserId,targetUserId,role,(payload.IdempotencyKey??string.Empty).Trim(),DateTimeOffset.UtcNow,await monetizationEnabledForUser(session.UserId),cancellationToken);
 // Created and AlreadyPending both return 200 with the same DTO, so a repeated request reads as
 // success; any kind not listed falls through to a generic 500.
 return outcome.Kind switch {
 InvitationOutcomeKind.Created or InvitationOutcomeKind.AlreadyPending=>Results.Ok(outcome.Result),
 InvitationOutcomeKind.InvitationExpired=>Problem(409,"Invitation expired","That invitation has expired. Send a new invitation to try again.","invitation_expired"),
 InvitationOutcomeKind.AlreadyMember=>Problem(409,"Already a member","That contact already has active access to this folder.","already_member"),
 InvitationOutcomeKind.FolderNotFound=>Problem(404,"Folder not found","No such folder.","folder_not_found"),
 InvitationOutcomeKind.NotOwner=>Problem(403,"Owner access required","Only an active owner of this folder can share it.","owner_access_required"),
 InvitationOutcomeKind.TargetNotFound=>Problem(404,"Account not found","No such account.","target_not_found"),
 InvitationOutcomeKind.NotAContact=>Problem(403,"Not a contact","You can only share a folder with an active contact.","not_a_contact"),
 InvitationOutcomeKind.Blocked=>Problem(403,"Not allowed","That person is not accepting shares from you.","contact_blocked"),
 InvitationOutcomeKind.CollaboratorLimitReached=>Results.Problem(title:"Upgrade required for another active collaborator",detail:"Contacts stay unlimited. Upgrade the workspace capacity to grant Editor access to another person.",statusCode:409,extensions:new Dictionary<string,object?>{["reasonCode"]="collaborator_limit_reached",["usage"]=outcome.Usage,["limit"]=outcome.Limit,["recommendedPlan"]=outcome.RecommendedPlan,["draftResumable"]=true}),
 _=>Problem(500,"Invitation failed","The invitation could not be created.","contact_invitation_failed")
 };
 } catch(Exception ex) {
 // Exceptions, including cancellation, are logged and then reported as the same 500 as an unmapped
 // outcome.
 Telemetry.CaptureError("[contacts] contact-targeted folder invitation failed",ex);
 return Problem(500,"Invitation failed","The invitation could not be created.","contact_invitation_failed");
 } finally {
 invitationLease.Release();
 }});
 return app;
 }
 private static IResult Problem(int status,string title,string detail,string reasonCode)=>Results.Problem(detail,statusCode:status,title:title,extensions:new Dictionary<string,object?>{["reasonCode"]=reasonCode});
}

/// <summary>
/// ContactUserId is non-nullable here, but the handler still treats a null or blank value from the
/// JSON body as a 400.
/// </summary>
internal sealed record ContactFolderInvitationRequest(string ContactUserId, string? Role = null, string? IdempotencyKey = null);
