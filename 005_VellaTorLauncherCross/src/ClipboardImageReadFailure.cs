namespace VellaTor.Launcher.Cross;

/// <summary>
/// Why the last clipboard image read gave no PNG. None is zero: the last read succeeded or has not run.
/// </summary>
public enum ClipboardImageReadFailure
{
    None,
    NoReadableBytes,
    TooLarge,
    Undecodable,
}
