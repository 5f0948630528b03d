namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Why the send flow refuses a chosen item.
/// </summary>
public enum PickedFileRejection
{
    None,
    NoLocalPath,
    AppBundle,
    Folder,
    Missing,

    /// <summary>
    /// The item exists but does not open for reading, or its read probe failed or stalled within the probe
    /// timeout.
    /// </summary>
    Unreadable,
    TooLarge,

    /// <summary>The effective relay upload ceiling is not positive.</summary>
    RelayLimitTooSmall
}

public enum MembershipMutationOutcome
{
    Applied,
    AlreadySatisfied,
    Refused,
    Failed,
    NotAttempted,
}
