/*
 * The result of binding a folder to its service, and the refusal reason; None, refusal zero, means
 * no refusal.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum FolderServiceBindingRefusal
{
    None,
    EmptyRoot,
    EmptyFolderId,
    Dataless,
    Symlink,
    MissingDirectory,
    BindingUnreadable,
    ForeignAccount,
    LinkedState,
    WriteFailed,
}

internal enum FolderServiceBindingResult
{
    Ready,
    Reset,
    Refused,
    ResetAdopted,
}
