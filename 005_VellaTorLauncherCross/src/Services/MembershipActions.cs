namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// None is zero and means the picked file was accepted.
/// </summary>
public enum PickedFileRejection
{
    None,
    NoLocalPath,
    AppBundle,
    Folder,
    Missing,
    Unreadable,
    TooLarge,
    RelayLimitTooSmall,
}

public enum MembershipMutationOutcome
{
    Applied,
    AlreadySatisfied,
    Refused,
    Failed,
    NotAttempted,
}
