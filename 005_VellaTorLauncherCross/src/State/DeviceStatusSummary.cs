using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State
{
    /// <summary>
    /// Device-detail roll-up of folder sync states.
    /// </summary>
    public readonly record struct DeviceStatusSummary(DeviceCoherenceKind Kind, int Count)
    {
        /// <summary>
        /// Priority order is blocked, unreachable, errors, syncing, up to date, then connected; the
        /// first matching rule wins and Count carries only that rule's tally.
        /// </summary>
        public static DeviceStatusSummary FromFolderStates(
            IReadOnlyCollection<FolderSyncState> states,
            bool identityBlocked = false,
            bool serverUnreachable = false)
        {
            // The identity check outranks every folder fact.
            if (identityBlocked) return new DeviceStatusSummary(DeviceCoherenceKind.Blocked, 0);
            // An unreachable server outranks every folder state.
            if (serverUnreachable) return new DeviceStatusSummary(DeviceCoherenceKind.Unreachable, 0);

            // Count holds the number of errored folders, which picks the singular or plural text
            // below.
            var issues = states.Count(s => s == FolderSyncState.Error);
            if (issues > 0) return new DeviceStatusSummary(DeviceCoherenceKind.Attention, issues);

            var syncing = states.Count(s => s == FolderSyncState.Syncing);
            if (syncing > 0) return new DeviceStatusSummary(DeviceCoherenceKind.Syncing, syncing);

            // Up to date only when at least one folder is InSync and every folder is InSync
            // or has no devices.
            var inSync = states.Any(s => s == FolderSyncState.InSync);
            // All is true on an empty collection, but the Any check above keeps an empty set out
            // of UpToDate.
            var stillInSync = states.All(s =>
                s is FolderSyncState.InSync or FolderSyncState.NoDevices);
            // Count here is every folder, including those with no devices; for example, 3 InSync
            // plus 1 NoDevices gives UpToDate with 4.
            if (inSync && stillInSync)
                return new DeviceStatusSummary(DeviceCoherenceKind.UpToDate, states.Count);

            // Anything else reports the account as connected.
            return new DeviceStatusSummary(DeviceCoherenceKind.Connected, 0);
        }

        /// <summary>
        /// Up to date is not claimed while the key store is unavailable; the summary falls
        /// back to connected.
        /// </summary>
        public DeviceStatusSummary WithKeyStoreUnavailable(bool keyStoreUnavailable) =>
            keyStoreUnavailable && Kind == DeviceCoherenceKind.UpToDate
                ? new DeviceStatusSummary(DeviceCoherenceKind.Connected, 0)
                : this;

        /// <summary>
        /// Connected and any unlisted kind fall back to the plain online text.
        /// </summary>
        public string ToStatusText() => Kind switch
        {
            DeviceCoherenceKind.Unreachable => Loc.T("Devices_Coherence_ServerUnreachable"),
            DeviceCoherenceKind.Blocked => Loc.T("Devices_Coherence_IdentityBlocked"),
            DeviceCoherenceKind.Attention => Count == 1
                ? Loc.T("Devices_Coherence_Attention_One")
                : Loc.TF("Devices_Coherence_Attention_Many", Count),
            DeviceCoherenceKind.Syncing => Count == 1
                ? Loc.T("Devices_Coherence_Syncing_One")
                : Loc.TF("Devices_Coherence_Syncing_Many", Count),
            DeviceCoherenceKind.UpToDate => Loc.T("Devices_Coherence_UpToDate"),
            DeviceCoherenceKind.Unavailable => Loc.T("Devices_Coherence_Unavailable"),
            DeviceCoherenceKind.TimedOut => Loc.T("Devices_Coherence_TimedOut"),
            DeviceCoherenceKind.Waiting => Loc.T("Devices_Coherence_Waiting"),
            _ => Loc.T("Devices_Status_Online"),
        };
    }
}
