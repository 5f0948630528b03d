namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One folder the contact can reach, shown as a chip on the contact card. A pending chip is an
/// invitation the contact has not accepted yet; revoking it uninvites instead of removing a member.
/// </summary>
public sealed class ContactFolderChipViewModel
{
    /// <summary>Null when the chip stands for access whose folder id is unknown.</summary>
    public string? FolderId { get; init; }
    public bool IsPending { get; init; }
    // The names the chip row builder (ContactBookView XamlClosure_3.Build_7) binds.
    public string Label { get; init; } = string.Empty;
    public string DisplayTooltip => Label;
    public bool HasPendingSent => IsPending;
    public bool HasAcceptedOther => !IsPending;
}
