/*
 * Collapses the per-source states into one screen state by checking, in priority order,
 * superseded, unauthenticated, complete, and finally counts of the remaining states.
 */
using System.Linq;

namespace VellaTor.Launcher.Cross.State
{
    public static class TransferRefreshStateReducer
    {
        public static TransfersState Reduce(
            TransferRefreshSources sources,
            int lastKnownRowCount)
        {
            // Superseded outranks an authentication failure, so a stale result shows Loading
            // rather than Unauthenticated.
            if (sources.IsSuperseded)
                return TransfersState.Loading;
            if (sources.HasAuthenticationFailure)
                return TransfersState.Unauthenticated;
            if (sources.IsComplete)
                return lastKnownRowCount == 0
                    ? TransfersState.Empty
                    : TransfersState.Populated;
            var states = new[]
            {
                sources.Manual,
                sources.Clipboard,
                sources.ShareLinks,
                sources.ContactSent,
                sources.ContactIncoming,
                sources.ContactOffers,
                sources.OwnBatches,
                sources.ContactBatches,
                sources.BatchRecovery
            };
            var successCount = states.Count(static state => state == TransferSourceRefreshState.Succeeded);
            var failedCount = states.Count(static state => state == TransferSourceRefreshState.Failed);
            var stillLoading = states.Any(static state => state == TransferSourceRefreshState.Loading);
            // Example: one Loading with no failures gives Loading; one Failed plus one Loading
            // gives Partial even with no successes; Failed with no Succeeded and no Loading gives
            // Error.
            return failedCount == 0 && stillLoading
                ? TransfersState.Loading
                : successCount > 0 || stillLoading
                    ? TransfersState.Partial
                    : TransfersState.Error;
        }
    }
}
