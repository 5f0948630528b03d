using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    // Billing snapshot: the entitlement status drives the reactivation surface,
    // the lifecycle columns drive the cancel-at-period-end notice.
    private sealed record MeQuotaSubscriptionDto(string Status, string ScheduledAction, DateTimeOffset? PeriodEndsAt);

    // Invite-sheet Folder combo entry (Label == FolderId on the tethered index).
    private sealed record InviteFolderChoice(string FolderId, string Label)
    {
        /// <summary>
        /// The combo box shows an entry via ToString, so this makes the drop-down show Label
        /// instead of the record's generated text.
        /// </summary>
        public override string ToString() => Label;
    }
    /// <summary>
    /// Tallies from one agent-start dispatch; UnseededFolderIds defaults to null, so readers must
    /// handle its absence.
    /// </summary>
    internal readonly record struct AgentStartDispatchOutcome(
        int Started,
        int Deferred,
        int ExternallyOwned,
        int Unseeded,
        IReadOnlyList<string> UnseededFolderIds = null)
    {
        /// <summary>
        /// A dispatch counts as accepted when at least one agent started or was deferred;
        /// externally owned and unseeded folders alone never make it accepted.
        /// </summary>
        public bool Accepted => Started > 0 || Deferred > 0;
    }

    // A freshly discovered snapshot ordered once sync has otherwise gone idle.
    // The token identifies the snapshot and its candidate definitions; the
    // folder filter is only a post-auth target inside that same identity.
    private sealed record DiscoveredStartRequest(
        string Token,
        string OnlyFolderId,
        long Generation,
        long Epoch);

    /// <summary>
    /// Everything one agent start needs, captured in one immutable record; SettingsRevision
    /// defaults to 0 when the caller supplies none.
    /// </summary>
    internal sealed record AgentStartRequest(
        string ServerUrl,
        string Token,
        int PollSeconds,
        string Excludes,
        AgentAuthSessionFile PreferredSession,
        bool AllowAccountLinkRehome,
        IReadOnlySet<string> RehomeIds,
        string Phase,
        IReadOnlyList<FolderEntry> Candidates,
        StartupFolderSessionPreparation.Result Prepared,
        long Generation,
        long Epoch,
        long SettingsRevision = 0);

    internal sealed partial record AddFolderPick(string LocalPath, string Name);
}
