using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// What the folder access drawer shows for one folder: the owner, the owner's own devices and
/// the people with access or an outstanding invitation, with the edits staged on them.
/// </summary>
public sealed class FolderAccessViewModel
{
    private FolderAccessViewModel(
        FolderAccessItem folder,
        string displayName,
        FolderActionPolicyResult policy,
        IReadOnlyList<FolderAccessDeviceViewModel> devices,
        IReadOnlyList<FolderAccessPersonViewModel> people)
    {
        FolderId = folder.FolderId;
        FolderDisplayName = displayName;
        LocalPath = folder.LocalPath ?? string.Empty;
        OwnerUserId = folder.OwnerUserId ?? string.Empty;
        OwnerDisplayName = folder.OwnerDisplayName ?? string.Empty;
        IsOwner = folder.IsOwner;
        MyRole = folder.MyRole;
        Policy = policy;
        Devices = devices;
        People = people;
    }

    public string FolderId { get; }
    public string FolderDisplayName { get; }
    public string LocalPath { get; }
    public string OwnerUserId { get; }
    public string OwnerDisplayName { get; }
    public bool IsOwner { get; }
    public FolderRole MyRole { get; }
    public FolderActionPolicyResult Policy { get; }
    public IReadOnlyList<FolderAccessDeviceViewModel> Devices { get; }
    public IReadOnlyList<FolderAccessPersonViewModel> People { get; }

    public bool CanManageOwnDevices => Policy.CanManageOwnDevices;
    public bool CanManagePeople => Policy.CanManagePeople;
    public bool CanLeave => Policy.CanLeave && !IsOwner;

    /// <summary>True while any device choice, role or removal differs from what the server holds.</summary>
    public bool HasStagedChanges =>
        Devices.Any(device => device.HasChange)
        || People.Any(person => person.HasStagedRoleChange || person.IsPendingRemoval);

    /// <summary>
    /// The staged edits as one save request: device subscription changes, role changes of members
    /// not being removed, member removals (a pending membership is withdrawn the same way) and the
    /// invitations to revoke. An unchanged drawer gives an empty request.
    /// </summary>
    public FolderAccessSaveRequest BuildSaveRequest()
    {
        var deviceChanges = Devices
            .Where(device => device.HasChange && !string.IsNullOrWhiteSpace(device.DeviceId))
            .Select(device => (device.DeviceId, device.IsSelected))
            .ToList();
        var roleChanges = People
            .Where(person => person.HasStagedRoleChange && !person.IsPendingRemoval)
            .Select(person => (person.ContactUserId, person.StagedWireRole))
            .ToList();
        var removals = People
            .Where(person => person.IsPendingRemoval && person.CanRevoke && !person.IsInvitation)
            .Select(person => (person.ContactUserId, true))
            .ToList();
        var revokedInvites = People
            .Where(person => person.IsPendingRemoval && person.IsInvitation)
            .Select(person => person.InviteId!)
            .ToList();
        return new FolderAccessSaveRequest(FolderId, deviceChanges, roleChanges, removals, revokedInvites);
    }

    /// <summary>
    /// Builds the drawer model from the folder's access snapshot. People are the folder's
    /// contacts other than its owner, named from <paramref name="contactNames"/> first; an owner
    /// also sees each outstanding invitation that no pending membership already stands for.
    /// </summary>
    public static FolderAccessViewModel FromFolder(
        FolderAccessItem folder,
        IReadOnlyList<FolderAccessDeviceViewModel>? devices,
        IReadOnlyDictionary<string, string>? contactNames,
        FolderActionPolicyResult policy,
        string? highlightContactUserId,
        IReadOnlyList<PendingInviteViewModel>? invitations,
        IReadOnlyDictionary<string, string>? contactEmails,
        string? displayLabel)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(policy);
        var people = new List<FolderAccessPersonViewModel>();
        foreach (var access in folder.People
                     .Where(person => !person.IsFolderOwner && !string.IsNullOrWhiteSpace(person.ContactUserId))
                     .DistinctBy(person => person.ContactUserId, StringComparer.Ordinal))
        {
            var personName = contactNames is not null && contactNames.TryGetValue(access.ContactUserId, out var known)
                       && !string.IsNullOrWhiteSpace(known)
                ? known
                : string.IsNullOrWhiteSpace(access.DisplayName) ? access.ContactUserId : access.DisplayName!;
            var email = contactEmails is not null && contactEmails.TryGetValue(access.ContactUserId, out var mail)
                ? mail
                : string.Empty;
            people.Add(new FolderAccessPersonViewModel(
                access.ContactUserId,
                personName,
                email,
                access.Role,
                access.State,
                policy.CanManagePeople,
                string.Equals(access.ContactUserId, highlightContactUserId, StringComparison.Ordinal)));
        }

        if (invitations is { Count: > 0 })
        {
            foreach (var invite in PendingFolderInvitations.For(folder, invitations).Invitations)
            {
                people.Add(new FolderAccessPersonViewModel(
                    string.Empty,
                    invite.DisplayName,
                    invite.Email,
                    FolderRole.Unknown,
                    MembershipState.Pending,
                    policy.CanManagePeople,
                    inviteId: invite.InviteId,
                    invitationDetail: string.IsNullOrWhiteSpace(invite.ExpiresText)
                        ? Loc.T("Contacts_InviteSent")
                        : Loc.TF("Access_Invite_Expires", invite.ExpiresText)));
            }
        }

        var name = string.IsNullOrWhiteSpace(displayLabel) ? folder.DisplayName : displayLabel!;
        return new FolderAccessViewModel(
            folder,
            name,
            policy,
            devices ?? Array.Empty<FolderAccessDeviceViewModel>(),
            people);
    }
}
