using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// What the file manager menu offers: sign-in alone when signed out, otherwise the recipients of
/// the Send and Send clipboard submenus, recent recipients first.
/// </summary>
internal sealed record ShellMenuModel(
    bool SignedIn,
    IReadOnlyList<ManualSendTarget> SendTargets,
    IReadOnlyList<ManualSendTarget> ClipboardTargets)
{
    /// <summary>Recipients listed in one submenu; the rest are reached through the picker.</summary>
    internal const int MaxSubmenuTargets = 8;

    public static ShellMenuModel SignedOut { get; } = new(false, [], []);

    /// <summary>
    /// The model to write now, or null to leave the current entries as they are: while the
    /// account session is not known yet, or signed in with a roster that is not complete (a half
    /// roster would drop recipients from the menu).
    /// </summary>
    public static ShellMenuModel? ComposeForRefresh(
        bool? accountSession,
        bool signedIn,
        bool signedOutDeliberately,
        bool rosterComplete,
        IReadOnlyList<string> recents,
        IReadOnlyList<ManualSendTarget> ownDeviceTargets,
        IReadOnlyList<ManualSendTarget> contactSendTargets,
        bool contactClipboardAvailable)
    {
        if (signedOutDeliberately || accountSession == false || (accountSession == true && !signedIn))
            return SignedOut;
        if (accountSession is null || !rosterComplete)
            return null;

        var send = Order(ownDeviceTargets.Concat(contactSendTargets), recents);
        var clipboard = Order(
            contactClipboardAvailable ? ownDeviceTargets.Concat(contactSendTargets) : ownDeviceTargets,
            recents);
        return new ShellMenuModel(true, send, clipboard);
    }

    /// <summary>
    /// Set targets only, each once (by token); recents first in their order, then the others in
    /// the order given, cut at <see cref="MaxSubmenuTargets"/>.
    /// </summary>
    private static IReadOnlyList<ManualSendTarget> Order(
        IEnumerable<ManualSendTarget> targets,
        IReadOnlyList<string> recents)
    {
        var unique = new List<ManualSendTarget>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            if (target.IsSet && seen.Add(ShellTarget.Token(target)))
                unique.Add(target);
        }

        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < recents.Count; i++)
            rank.TryAdd(recents[i], i);
        return unique
            .Select((target, index) => (target, index))
            .OrderBy(pair => rank.TryGetValue(ShellTarget.Token(pair.target), out var r) ? r : int.MaxValue)
            .ThenBy(pair => pair.index)
            .Take(MaxSubmenuTargets)
            .Select(pair => pair.target)
            .ToList();
    }
}
