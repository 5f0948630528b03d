/*
 * Builds the multi-line status text for remote browsing in settings. It shows a headline for the
 * off state or the listener phase, then a note when the edited roots differ from the saved ones.
 * Next come one line per parsed saved root with its access state, and one line per saved entry
 * that fails canonicalization. Per-root access is shown only when the listener status is fresh and
 * running and covers exactly the saved roots; otherwise each root reads as unconfirmed. The
 * platform flags only pick which localized key explains a denied or unavailable root.
 */
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

internal static class RemoteBrowseSettingsPresentation
{
    public static string Format(
        bool enabled,
        string savedRoots,
        string draftRoots,
        RemoteBrowseListenerStatus? status,
        DateTimeOffset now,
        bool isMacOS,
        bool isWindows)
    {
        var text = new System.Text.StringBuilder();
        if (!enabled)
        {
            text.AppendLine(Loc.T("Settings_Browse_Off"));
        }
        else
        {
            // A null status or an unlisted phase falls to the unconfirmed key. A failed phase maps
            // the three known failure codes to their own keys and any other code, including null,
            // to the generic failure key.
            text.AppendLine(Loc.T(status?.Phase switch
            {
                RemoteBrowseListenerPhase.Running => "Settings_Browse_Running",
                RemoteBrowseListenerPhase.Starting => "Settings_Browse_Starting",
                RemoteBrowseListenerPhase.WaitingForSession => "Settings_Browse_WaitingForSession",
                RemoteBrowseListenerPhase.Failed => status.FailureCode switch
                {
                    "agent_missing" => "Settings_Browse_FailedAgentMissing",
                    "server_missing" => "Settings_Browse_FailedServerMissing",
                    "listener_exited" => "Settings_Browse_FailedListenerExited",
                    _ => "Settings_Browse_FailedOther",
                },
                _ => "Settings_Browse_Unconfirmed",
            }));
        }

        // Both sides are trimmed, so differences only in leading or trailing whitespace do not
        // count as unsaved edits.
        if (!string.Equals(savedRoots.Trim(), draftRoots.Trim(), StringComparison.Ordinal))
        {
            text.AppendLine(Loc.T("Settings_Browse_UnsavedEdits"));
        }

        var roots = ApprovedBrowseRoots.Parse(savedRoots);
        // Example: a status checked 30 seconds before now passes, while one checked 50 seconds
        // before now, or stamped after now, fails. The length check guarantees that RootAccess has
        // one entry per parsed root, which the indexing below relies on.
        var accessConfirmed = enabled &&
                              status?.Phase == RemoteBrowseListenerPhase.Running &&
                              status.CheckedAt is { } checkedAt &&
                              now >= checkedAt && now - checkedAt <= TimeSpan.FromSeconds(45) &&
                              string.Equals(savedRoots.Trim(), status.ApprovedRoots.Trim(), StringComparison.Ordinal) &&
                              status.RootAccess?.Length == roots.Count;

        if (enabled && roots.Count == 0)
        {
            text.AppendLine(Loc.T("Settings_Browse_NoRoots"));
        }
        for (var index = 0; index < roots.Count; index++)
        {
            var accessText = !enabled ? Loc.T("Settings_Browse_RootNotShared")
                : accessConfirmed ? Loc.T(AccessKey(status!.RootAccess![index], isMacOS, isWindows))
                : Loc.T("Settings_Browse_RootUnconfirmed");
            text.AppendLine($"{roots[index]} — {accessText}");
        }
        // Invalid entries come from the raw split of savedRoots, not from the parsed list. They
        // are listed whether or not browsing is enabled.
        foreach (var invalid in ApprovedBrowseRoots.Split(savedRoots)
            .Where(path => ApprovedBrowseRoots.Canonicalize(path) is null))
        {
            text.AppendLine($"{invalid} — {Loc.T("Settings_Browse_RootInvalid")}");
        }
        // TrimEnd removes the newline left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Any access value other than the three named ones maps to the invalid-path key.
    /// </summary>
    internal static string AccessKey(BrowseRootAccess access, bool isMacOS, bool isWindows) => access switch
    {
        BrowseRootAccess.Ready => "Settings_Browse_AccessReady",
        BrowseRootAccess.AccessDenied => isMacOS ? "Settings_Browse_AccessDeniedMac"
            : isWindows ? "Settings_Browse_AccessDeniedWindows" : "Settings_Browse_AccessDenied",
        BrowseRootAccess.Unavailable => isWindows ? "Settings_Browse_AccessUnavailableWindows"
            : "Settings_Browse_AccessUnavailable",
        _ => "Settings_Browse_AccessInvalidPath",
    };
}
