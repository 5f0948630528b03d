namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// None is the default (zero) value, so an uninitialised field reads as no manual send in progress.
/// </summary>
internal enum ManualSendOperationKind
{
    None,
    File,
    Clipboard,
    Link,

    /// <summary>The composer's name for a share-link upload.</summary>
    ShareLink = Link,

    /// <summary>A link upload started from the file composer (its FileComposerLinkRequest): the composer's link operation.</summary>
    FileComposerLink = Link,
}
