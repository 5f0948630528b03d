namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// What an apply callback tells <see cref="DeviceFolderProfileDialog"/>: close (with whether the
/// profile was applied), or stay open showing <see cref="Error"/> so the user can retry.
/// </summary>
public sealed record FolderProfileApplyDialogOutcome(bool Close, bool Applied, string? Error)
{
    /// <summary>The profile was applied; the dialog closes with true.</summary>
    public static FolderProfileApplyDialogOutcome Done { get; } = new(true, true, null);

    /// <summary>The sign-in the apply belonged to is no longer current; the dialog closes with false.</summary>
    public static FolderProfileApplyDialogOutcome Abandoned { get; } = new(true, false, null);

    /// <summary>The relay refused or could not be reached; the dialog stays open with the message.</summary>
    public static FolderProfileApplyDialogOutcome Refused(string error) => new(false, false, error);
}
