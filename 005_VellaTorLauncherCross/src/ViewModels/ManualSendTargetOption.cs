/*
 * Lists membership operations. The first four have explicit values 0 to 3.
 */
using CommunityToolkit.Mvvm.Collections;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.ViewModels;

public enum MembershipOperation
{
    None = 0,
    Grant = 1,
    RevokeInvitation = 2,
    RevokeAccess = 3,
    /// <summary>
    /// Continues counting from 3, so Disable is 4, Enable is 5, and UninviteMember is 9.
    /// </summary>
    Disable,
    Enable,
    RemoveEffective,
    RemoveMember,
    Revoke,
    UninviteMember,
}
