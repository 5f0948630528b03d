using System.Linq;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// The Live-start identity gate. Kept apart from the view-model so the
    /// decisions can be tested without Avalonia.
    /// </summary>
    internal static class SyncStartGate
    {
        /// <summary>
        /// Re-resolve unless the cached result is ready. No cached result, or a
        /// cached block, sends the click back through the resolver.
        /// </summary>
        internal static bool ShouldRevalidateIdentity(bool? cachedIdentityResult)
            => cachedIdentityResult is not true;

        /// <summary>
        /// The message key for a gate refusal. The identity case has its own
        /// copy.
        /// </summary>
        internal static string MessageKey(SyncStartRefusal refusal) => refusal switch
        {
            SyncStartRefusal.NoFolders => "Main_SyncStart_NoFolders",
            SyncStartRefusal.NoLiveFolders => "Main_SyncStart_NoLiveFolders",
            SyncStartRefusal.ServerUrlMissing => "Main_SyncStart_ServerUrlMissing",
            SyncStartRefusal.ServerUrlInvalid => "Main_SyncStart_ServerUrlInvalid",
            SyncStartRefusal.NoSession => "Main_SyncStart_NoSession",
            SyncStartRefusal.PollIntervalInvalid => "Main_SyncStart_PollInvalid",
            SyncStartRefusal.NoAgentSpawned => "Main_SyncStart_NoAgent",
            SyncStartRefusal.DeviceIdentityBlocked => "Main_DeviceIdentityBlocked",
            _ => "Main_SyncStart_Faulted",
        };

        /// <summary>
        /// Log tag for a gate refusal, one per case of MessageKey. Unlisted refusals fall to the
        /// faulted tag, just as MessageKey falls to the faulted message, so a new refusal added to
        /// the enum without a case here still logs, but under the generic tag and not its own.
        /// </summary>
        internal static string Fingerprint(SyncStartRefusal refusal) => refusal switch
        {
            SyncStartRefusal.NoFolders => "sync-start-refused-no-folders",
            SyncStartRefusal.NoLiveFolders => "sync-start-refused-no-live-folders",
            SyncStartRefusal.ServerUrlMissing => "sync-start-refused-server-url-missing",
            SyncStartRefusal.ServerUrlInvalid => "sync-start-refused-server-url-invalid",
            SyncStartRefusal.NoSession => "sync-start-refused-no-session",
            SyncStartRefusal.PollIntervalInvalid => "sync-start-refused-poll-interval",
            SyncStartRefusal.NoAgentSpawned => "sync-start-refused-no-agent-spawned",
            SyncStartRefusal.DeviceIdentityBlocked => "sync-start-refused-device-identity",
            _ => "sync-start-refused-faulted",
        };
    }
}
