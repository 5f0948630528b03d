namespace VellaTor.DesktopUpdate;

public sealed record MacProfileVolumeMismatch(
    MacProfileVolumeMismatchKind Kind,
    string CurrentProfileRoot,
    string BoundProfileRoot);
