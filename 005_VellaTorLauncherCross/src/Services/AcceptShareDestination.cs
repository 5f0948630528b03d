using System;
using System.IO;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The committed destination of an incoming share, and whether an existing directory may be used as it is.
/// </summary>
internal sealed record AcceptShareDestinationResolution(string Path, bool AllowExistingDirectory);

internal static class AcceptShareDestination
{
    /// <summary>
    /// Classifies a requested destination from the caller's filesystem probes. An existing file wins; an
    /// existing directory only counts when it has entries.
    /// </summary>
    internal static AcceptShareDestinationCollisionKind ClassifyCollision(
        bool directoryExists,
        bool fileExists,
        bool directoryHasEntries)
    {
        // A file always wins, even when a directory probe also reported true. An empty existing
        // directory counts as no collision.
        if (fileExists)
            return AcceptShareDestinationCollisionKind.File;
        return directoryExists && directoryHasEntries
            ? AcceptShareDestinationCollisionKind.Directory
            : AcceptShareDestinationCollisionKind.None;
    }

    /// <summary>
    /// Resolves a collision choice into a committed destination. Using the existing directory requires a
    /// directory collision; an unmatched choice leaves the decision unresolved.
    /// </summary>
    internal static AcceptShareDestinationResolution? ResolveCollision(
        AcceptShareDestinationCollisionChoice choice,
        AcceptShareDestinationCollisionKind kind,
        string? existingPath,
        string? freshSiblingPath,
        string? pickedPath = null)
    {
        // UseExistingDirectory is honoured only for a Directory collision; for a File or None kind
        // it falls to null. KeepBoth and UseExistingDirectory rely on the caller passing a
        // non-null path.
        return choice switch
        {
            AcceptShareDestinationCollisionChoice.UseExistingDirectory
                when kind == AcceptShareDestinationCollisionKind.Directory
                => new AcceptShareDestinationResolution(existingPath!, AllowExistingDirectory: true),
            AcceptShareDestinationCollisionChoice.KeepBoth
                => new AcceptShareDestinationResolution(freshSiblingPath!, AllowExistingDirectory: false),
            AcceptShareDestinationCollisionChoice.ChooseDifferentLocation when !string.IsNullOrWhiteSpace(pickedPath)
                => new AcceptShareDestinationResolution(pickedPath.Trim(), AllowExistingDirectory: false),
            _ => null,
        };
    }

    /// <summary>The folder's name. The snapshot name is a fallback for a listing not yet refreshed.</summary>
    internal static string ResolveDisplayName(string? stagedName, string? snapshotName)
    {
        // Whitespace-only names are treated as absent, so the order is staged, then snapshot, then
        // the localized default.
        if (!string.IsNullOrWhiteSpace(stagedName)) return stagedName.Trim();
        if (!string.IsNullOrWhiteSpace(snapshotName)) return snapshotName.Trim();
        return Loc.T("Main_SharedFolderDefault");
    }

    /// <summary>
    /// Suggested path for the picker, named after the sender when a usable sender label exists.
    /// </summary>
    internal static string Default(string displayName, string? senderDisplayName = null) =>
        LauncherHelpers.GetDefaultIncomingFolder(displayName, SenderLabel(senderDisplayName));

    /// <summary>
    /// The label to name the incoming folder after. An empty label, or one that looks like a raw relay user id,
    /// yields <see langword="null"/> so no user id ends up as a folder name.
    /// </summary>
    internal static string? SenderLabel(string? senderDisplayName)
    {
        // Null and whitespace-only labels both reduce to an empty string here and yield null.
        var sender = (senderDisplayName ?? string.Empty).Trim();
        if (sender.Length == 0) return null;
        if (MemberViewModel.LooksLikeOpaqueUserId(sender)) return null;
        return sender;
    }

    /// <summary>Returns <see langword="null"/> when the step has nothing yet to resolve.</summary>
    internal static string? Resolve(
        AcceptShareDestinationChoice choice,
        string? defaultDestination,
        string? pickedPath) => choice switch
        {
            AcceptShareDestinationChoice.UseDefault => defaultDestination,
            AcceptShareDestinationChoice.ChooseDifferentLocation => string.IsNullOrWhiteSpace(pickedPath) ? null : pickedPath.Trim(),
            _ => string.Empty,
        };
}
