/*
 * Builds the toast text. A single invitation names its owner, through the contact label helper,
 * and the folder. Any other count, including zero, uses the count form.
 */
using System.Collections.Generic;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Toast body for newly arrived folder invitations.</summary>
internal static class FolderInvitationToast
{
    public static string Body(
        IReadOnlyList<FolderAccessItem> fresh,
        IReadOnlyList<ContactListItem> contacts) =>
        fresh.Count == 1
            ? Loc.TF("Contacts_Invitations_Toast_One",
                ContactDisplayLabel.ForAccount(contacts, fresh[0].OwnerUserId,
                    fresh[0].OwnerDisplayName),
                fresh[0].DisplayName)
            : Loc.TF("Contacts_Invitations_Toast_Many", fresh.Count);
}
