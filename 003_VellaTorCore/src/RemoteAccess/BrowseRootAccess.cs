namespace VellaTor.Core.RemoteAccess;

/// <summary>Whether the running agent can read an approved browse root.</summary>
public enum BrowseRootAccess
{
    Ready,
    PermissionDenied,
    Unavailable,
    InvalidPath,

    /// <summary>The launcher's name for <see cref="PermissionDenied"/>.</summary>
    AccessDenied = PermissionDenied,
}
