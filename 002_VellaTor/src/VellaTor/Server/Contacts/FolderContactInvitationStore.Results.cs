/*
 * Records and structs that the contact store returns to endpoints, including the invitation
 * outcome and the DTO sent to clients.
 */
namespace VellaTor.Server.Contacts;

public readonly record struct ContactBlockUndoResult(ContactBlockUndoOutcome Outcome, string Status);
/// <summary>
/// IdempotencyKey is excluded from JSON output, so clients never see it.
/// </summary>
internal sealed record ContactFolderInvitationResultDto(string InvitationId, string FolderId, string ContactUserId, string Role, string Status)
{ [System.Text.Json.Serialization.JsonIgnore] public string? IdempotencyKey { get; init; } }
internal sealed record InvitationOutcome(InvitationOutcomeKind Kind, ContactFolderInvitationResultDto? Result = null, int Usage = 0, int Limit = 0, string RecommendedPlan = "pro");
