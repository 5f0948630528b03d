namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One pending folder invitation to this device on the Contact Book page: the folder it opens, the
/// row's title (the folder) and detail (who invited), and whether accept and decline may be pressed
/// (false while a response to this invitation is on its way).
/// </summary>
public sealed record IncomingFolderInvitationViewModel(
    string FolderId,
    string Title,
    string Subtitle)
{
    /// <summary>The invitation's id in automation ids (AcceptInvitation_{Id}); a folder has one pending invitation.</summary>
    public string Id => FolderId;

    public bool CanRespond { get; init; } = true;
}
