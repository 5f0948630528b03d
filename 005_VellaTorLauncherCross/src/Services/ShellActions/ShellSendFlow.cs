namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// The steps of a send started from the shell menu: admitting it at the composer, reading its
/// verdict, and whether the composer's draft holds only the menu's files.
/// </summary>
internal static class ShellSendFlow
{
    /// <summary>
    /// Admits one menu send. A composer that holds a draft refuses it (ComposerBusy) before the
    /// target wait starts; otherwise the send waits for its target, and a target that never turns
    /// up ends it as TargetGone.
    /// </summary>
    public static async Task<(ShellSendAdmission Admission, T? Target)> AdmitAsync<T>(
        Func<bool> isComposerBusy, Func<Task<T?>> waitForTarget)
        where T : struct
    {
        if (isComposerBusy())
            return (ShellSendAdmission.ComposerBusy, null);
        var target = await waitForTarget();
        if (target is null)
            return (ShellSendAdmission.TargetGone, null);
        // The composer may have taken a draft while the target was awaited.
        if (isComposerBusy())
            return (ShellSendAdmission.ComposerBusy, null);
        return (ShellSendAdmission.Admitted, target);
    }

    /// <summary>
    /// The verdict of a menu send from what the composer settled (<paramref name="sent"/>, null
    /// when it settled nothing) and how the send journey ended. A confirmed send is Sent; an
    /// unconfirmed end is never forced into success or failure; a settled failure is NotSent; a
    /// send that never started found an earlier one still running; a started send that settled
    /// nothing reported no result.
    /// </summary>
    public static ShellSendVerdict Classify(bool? sent, ManualSendEnd end)
    {
        if (sent == true)
            return ShellSendVerdict.Sent;
        if (end == ManualSendEnd.Unconfirmed)
            return ShellSendVerdict.Unconfirmed;
        if (sent == false)
            return ShellSendVerdict.NotSent;
        return end == ManualSendEnd.NotStarted
            ? ShellSendVerdict.Busy
            : ShellSendVerdict.NoResult;
    }

    /// <summary>
    /// True when the composer's files are exactly the menu's files (same paths, any order), so
    /// discarding them drops nothing the user staged by hand.
    /// </summary>
    public static bool HoldsOnly(IReadOnlyCollection<string> currentPaths, IReadOnlyCollection<string> menuPaths)
    {
        if (currentPaths.Count == 0 || currentPaths.Count != menuPaths.Count)
            return false;
        var comparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        var menu = new HashSet<string>(menuPaths.Select(Path.GetFullPath), comparer);
        return currentPaths.All(path => menu.Contains(Path.GetFullPath(path)));
    }
}
