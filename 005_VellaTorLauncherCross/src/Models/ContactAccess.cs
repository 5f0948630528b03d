using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// Ein einzelner Schlüsselfolder-Zugang einer Kontaktperson. Mitgliedschaftsstatus ≠ Kontaktstatus —
/// State beschreibt die Mitgliedschaft im Schlüsselfolder, nicht die Kontaktbeziehung.
/// </summary>
public sealed record FolderPersonAccess(
    string FolderId,
    string FolderDisplayName,
    string ContactUserId,
    FolderRole Role,
    MembershipState State,
    bool IsFolderOwner,
    string? DisplayName = null,
    string? SourceInvitationId = null,
    ContactStatus ContactStatus = ContactStatus.Unknown)
{
    /// <summary>A contact's access to a folder that contact does not own.</summary>
    public FolderPersonAccess(string FolderId, string FolderDisplayName, string ContactUserId, FolderRole Role, MembershipState State)
        : this(FolderId, FolderDisplayName, ContactUserId, Role, State, IsFolderOwner: false)
    {
    }

    /// <summary>Zugang ist tatsächlich gewährt (aktiv oder bereits verpflichtet).</summary>
    public bool IsGranted => State is MembershipState.Active or MembershipState.Committed;

    /// <summary>Rollenwechsel ist nur bei aktivem Zugang sinnvoll — vorher existiert noch nichts zum Ändern.</summary>
    public bool CanEditRole => State == MembershipState.Active && Role is FolderRole.Editor or FolderRole.Owner;

    /// <summary>Ein noch nicht angenommener Zugang hat keine Empfänger-Mitgliedschaft — der Folder-Owner kann ihn nur zurückziehen (Gewährung widerrufen), nicht direkt entziehen.</summary>
    public bool RevokeIsInvitation => State == MembershipState.Pending;
}

/// <summary>
/// Eine Kontaktperson mit ihren expliziten Schlüsselfolder-Zugängen.
/// </summary>
public sealed record ContactListItem(
    string ContactUserId,
    string? DisplayName,
    string? Nickname,
    ContactStatus Status,
    ContactPresence Presence,
    long ContactRevision,
    IReadOnlyList<FolderPersonAccess> FolderAccesses,
    string? Email = null,
    string? ParticipantId = null,
    bool? CanSendFiles = null)
{
    /// <summary>
    /// A nickname that is null, empty or only whitespace falls back to DisplayName, which may
    /// itself be null despite the non-null return type.
    /// </summary>
    public string EffectiveName => string.IsNullOrWhiteSpace(Nickname) ? DisplayName! : Nickname!;
    public string DisplayLabel => Services.ContactDisplayLabel.Primary(this, "");
    /// <summary>
    /// Builds a new list on every read, so each access reflects the current FolderAccesses but two
    /// reads never return the same instance.
    /// </summary>
    public IReadOnlyList<FolderPersonAccess> GrantedFolders => FolderAccesses.Where(a => a.IsGranted).ToList();
    /// <summary>
    /// Counts the same condition as GrantedFolders without allocating a list.
    /// </summary>
    public int GrantedFolderCount => FolderAccesses.Count(a => a.IsGranted);
    /// <summary>
    /// True as soon as any single folder access is still pending, regardless of how many are
    /// already granted.
    /// </summary>
    public bool HasPendingGrant => FolderAccesses.Any(a => a.State == MembershipState.Pending);
}
