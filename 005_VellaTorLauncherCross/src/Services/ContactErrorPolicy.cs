namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How a contacts service error is presented: its disposition and the
/// resource key of the message shown to the user.
/// </summary>
public sealed record ContactErrorPresentation(ContactErrorDisposition Disposition, string MessageResourceKey)
{
    /// <summary>
    /// Only the stale-with-error disposition is retryable; refresh, refusal and unknown are not.
    /// </summary>
    public bool IsRetryable => Disposition == ContactErrorDisposition.StaleWithError;
}

public static class ContactErrorPresenter
{
    /// <summary>
    /// Codes are trimmed but case-sensitive: "Last_Owner" falls through to UnknownError. Null or
    /// blank also maps to UnknownError.
    /// </summary>
    public static ContactErrorPresentation Present(string? code)
    {
        // Whitespace around a service code is ignored before matching.
        var normalized = (code ?? string.Empty).Trim();
        // Several codes share one message key: membership_revoked and member_not_found both show
        // Contacts_Error_AlreadyRevoked, and both refresh the snapshot.
        return normalized switch
        {
            "contacts_unavailable" =>
                new(ContactErrorDisposition.FeatureUnavailable, "Contacts_Error_Unavailable"),
            "contacts_snapshot_failed" =>
                new(ContactErrorDisposition.StaleWithError, "Contacts_Error_SnapshotFailed"),
            "last_owner" =>
                new(ContactErrorDisposition.ExplainRefusal, "Contacts_Error_LastOwner"),
            "owner_role_immutable" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_OwnerRoleImmutable"),
            // The self-role refusal maps to ClientAffordanceBug:
            // the UI already disables the affordance, so reaching this row is a
            // client affordance defect rather than a state to explain to the user.
            "self_role_change_denied" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_SelfRoleChange"),
            "owner_access_required" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_OwnerAccessRequired"),
            "invalid_role" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_InvalidRole"),
            "member_pending" =>
                new(ContactErrorDisposition.ShowPending, "Access_State_Pending"),
            "membership_revoked" =>
                new(ContactErrorDisposition.RefreshSnapshot, "Contacts_Error_AlreadyRevoked"),
            "membership_invitation_expired" =>
                new(ContactErrorDisposition.RefreshSnapshot, "Main_MembershipInvitationExpired"),
            "member_not_found" =>
                new(ContactErrorDisposition.RefreshSnapshot, "Contacts_Error_AlreadyRevoked"),
            "folder_not_found" =>
                new(ContactErrorDisposition.RefreshSnapshot, "Contacts_Error_FolderGone"),
            // Defence-in-depth — the dialog's shape check already
            // keeps a malformed value out of the request, so reaching this row is a
            // client affordance defect rather than a service contract to explain.
            "accept_self_only" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_AcceptSelfOnly"),
            "collaborator_limit_reached" =>
                new(ContactErrorDisposition.ExplainRefusal, "Moment_CollaboratorCap"),
            "already_member" =>
                new(ContactErrorDisposition.ExplainRefusal, "Access_AlreadyMemberGuidance"),
            // Named reasons for a refused invitation; everything else
            // stays the plain generic.
            "not_a_contact" =>
                new(ContactErrorDisposition.ExplainRefusal, "Contacts_Error_NotAContact"),
            "target_not_found" =>
                new(ContactErrorDisposition.ExplainRefusal, "Contacts_Error_TargetNotFound"),
            "self_invitation" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_SelfInvitation"),
            // A malformed request is a client affordance defect rather than a
            // service state to explain.
            "invalid_request" =>
                new(ContactErrorDisposition.ClientAffordanceBug, "Contacts_Error_InvalidRequest"),
            "contact_invitation_failed" =>
                new(ContactErrorDisposition.StaleWithError, "Contacts_Error_InvitationFailed"),
            _ => new(ContactErrorDisposition.UnknownError, "Contacts_Error_Unknown")
        };
    }
}
