namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// One file manager menu entry: <paramref name="Submenu"/> is the "/"-separated path it appears
/// under, <paramref name="AnyFile"/> shows it for plain files, <paramref name="Directories"/> for
/// folders.
/// </summary>
internal sealed record ShellMenuItem(
    string Id,
    string Name,
    string Submenu,
    string Command,
    bool AnyFile = false,
    bool Directories = false);
