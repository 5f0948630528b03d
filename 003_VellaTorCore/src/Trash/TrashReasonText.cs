/*
 * Turns a TrashReason into display text by choosing one localization key per reason and passing it
 * to Loc.T.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Core.Trash;

public static class TrashReasonText
{
    /// <summary>
    /// Any reason value without its own arm falls back to the generic TrashReason_Removed key
    /// instead of throwing.
    /// </summary>
    public static string Describe(TrashReason reason) => Loc.T(reason switch
    {
        TrashReason.LocalDelete => "TrashReason_LocalDelete",
        TrashReason.RemoteDelete => "TrashReason_RemoteDelete",
        TrashReason.RemoteDeleteLocalDivergence => "TrashReason_RemoteDeleteLocalDivergence",
        TrashReason.RemoteRename => "TrashReason_RemoteRename",
        TrashReason.RemoteOverwriteConflict => "TrashReason_RemoteOverwriteConflict",
        TrashReason.RestoreReplacedExisting => "TrashReason_RestoreReplacedExisting",
        _ => "TrashReason_Removed",
    });
}
