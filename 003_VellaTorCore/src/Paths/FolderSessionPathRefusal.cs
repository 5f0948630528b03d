namespace VellaTor.Core.Paths;

/// <summary>Why a folder path may not host a sync session, or <see cref="None"/> when it may.</summary>
public enum FolderSessionPathRefusal
{
    None,
    InvalidPath,

    /// <summary>The folder or one of its ancestors is a symbolic link or junction.</summary>
    Link,

    /// <summary>The folder or an ancestor could not be inspected, so safety cannot be shown.</summary>
    Uninspectable,

    /// <summary>The launcher's name for <see cref="None"/>.</summary>
    UsableDirectory = None,

    /// <summary>The launcher's name for <see cref="Link"/>.</summary>
    Symlink = Link,
}
