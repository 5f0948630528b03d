namespace VellaTor.Launcher.Cross.Services;
internal sealed record PendingFolderInvitations(IReadOnlyList<VellaTor.Launcher.Cross.Models.FolderPersonAccess> Memberships,IReadOnlyList<PendingInviteViewModel> Invitations)
{
    public int MembershipCount=>Memberships.Count;
    public int InvitationCount=>Invitations.Count;
    /// <summary>
    /// True only when a correlated invitation is genuinely unavailable.
    /// </summary>
    public bool HasUncorrelatedSources=>Invitations.Count>0&&Memberships.Any(p=>string.IsNullOrWhiteSpace(p.SourceInvitationId));
    /// <summary>
    /// Invitation rows are a mutation-capable cache of unknown freshness. They
    /// are therefore permitted only when the currently loaded complete folder
    /// status has no correlated membership for that exact invitation.
    /// </summary>
    public static PendingFolderInvitations For(VellaTor.Launcher.Cross.Models.FolderAccessItem folder,IReadOnlyList<PendingInviteViewModel> invitations,DateTimeOffset? now=null)
    {
        var instant=now??DateTimeOffset.UtcNow;
        // Only owners see pending memberships. The folder owner and rows without a contact id are
        // dropped, and duplicates by contact id keep the first row.
        var memberships=folder.People.Where(p=>folder.IsOwner&&!p.IsFolderOwner&&p.State==VellaTor.Launcher.Cross.Models.MembershipState.Pending&&!string.IsNullOrWhiteSpace(p.ContactUserId)).DistinctBy(p=>p.ContactUserId,StringComparer.Ordinal).ToArray();
        var representedInvitations=memberships.Where(p=>!string.IsNullOrWhiteSpace(p.SourceInvitationId)).Select(p=>p.SourceInvitationId!).ToHashSet(StringComparer.Ordinal);
        // Account-scope, id-less, already-represented and expired invitations are dropped, and one
        // with no expiry counts as live. Non-owners always get an empty list.
        return new(memberships,folder.IsOwner?(invitations??Array.Empty<PendingInviteViewModel>()).Where(i=>!string.Equals(i.Scope,"account",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(i.InviteId)&&!representedInvitations.Contains(i.InviteId)&&(i.ExpiresAtUtc==null||i.ExpiresAtUtc>instant)).DistinctBy(i=>i.InviteId,StringComparer.Ordinal).ToArray():Array.Empty<PendingInviteViewModel>());
    }
    /// <summary>
    /// The first membership is preferred, using the supplied name map before its own display name.
    /// Otherwise the first invitation's email is used, or an empty string.
    /// </summary>
    public string FirstDisplayName(IReadOnlyDictionary<string,string> names)=>Memberships.FirstOrDefault()is {}membership?(names.TryGetValue(membership.ContactUserId,out var name)?name:membership.DisplayName??string.Empty):Invitations.FirstOrDefault()?.Email??string.Empty;
}
